/*
 * STAND-IN for the OverworkedUI menu add-on, in an assembly of its own as the add-on is. It cannot be
 * had here, so this is a plain replacement with the one call the plug-in patches: AddSaveView adds a
 * save slot under the view's holder, whose Background/StoredMoney text shows the file's credits.
 */
using TMPro;
using UnityEngine;

namespace OverworkedUI.Core.Menu.Scripts
{
    public class OwUiView : MonoBehaviour
    {
        private GameObject _saveHolder = null!;

        private void Awake()
        {
            _saveHolder = new GameObject("SaveHolder", typeof(RectTransform));
            _saveHolder.transform.SetParent(transform, false);
        }

        public void AddSaveView(string internalName)
        {
            var slot = new GameObject(internalName, typeof(RectTransform));
            slot.transform.SetParent(_saveHolder.transform, false);
            var background = new GameObject("Background", typeof(RectTransform));
            background.transform.SetParent(slot.transform, false);
            var money = new GameObject("StoredMoney", typeof(RectTransform));
            money.transform.SetParent(background.transform, false);
            money.AddComponent<TextMeshProUGUI>().text = "$" + ES3.Load("GroupCredits", internalName, 0);
        }
    }
}
