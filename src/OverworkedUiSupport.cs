/*
 * Shows stored scrap on the save slots that the OverworkedUI menu add-on builds, when that add-on
 * is loaded. TryPatch finds the add-on's view type by name and puts Postfix after its AddSaveView.
 * For each slot added, Postfix reads the value straight from the slot's save file and clones the
 * last slot's StoredMoney text. It writes the value into the clone and, if the original is
 * visible, moves the clone past it. Failures are logged once, and the slot is left unchanged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DepositSell
{
    // OverworkedUI builds its own save slots. A postfix on its AddSaveView
    // reads our ES3 key from the slot's file and adds a copy of the slot's
    // StoredMoney text showing the stored scrap. Soft dependency: when
    // anything is missing, nothing extra is done.
    internal static class OverworkedUiSupport
    {
        private const string OverlayName = "DepositSellStored";
        /// <summary>
        /// Set by TryPatch; the patch is only applied when this field was found.
        /// </summary>
        private static FieldInfo holderField;

        internal static void TryPatch(Harmony harmony)
        {
            try
            {
                Type viewType = AccessTools.TypeByName("OverworkedUI.Core.Menu.Scripts.OwUiView");
                // The add-on is absent, so no patch is applied and no warning is logged.
                if (viewType == null) return; // not installed: nothing to do

                MethodInfo addSaveView = AccessTools.Method(viewType, "AddSaveView");
                holderField = AccessTools.Field(viewType, "_saveHolder");
                if (addSaveView == null || holderField == null)
                {
                    Plugin.Log.LogWarning("OwUiView.AddSaveView / _saveHolder not found. OverworkedUI display is disabled.");
                    return;
                }
                harmony.Patch(addSaveView,
                    postfix: new HarmonyMethod(typeof(OverworkedUiSupport), nameof(Postfix)));
                Plugin.Log.LogInfo("OverworkedUiSupport: patched OwUiView.AddSaveView.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("OverworkedUI patch failed: " + e);
            }
        }

        // internalName is the full "LCSaveFileN".
        private static void Postfix(object __instance, string internalName)
        {
            try
            {
                // Read from disk for each slot added; a missing key gives -1, and both -1 and 0
                // add nothing.
                int scrap = ES3.Load(Plugin.SaveKey, internalName, -1);
                if (scrap <= 0) return; // nothing stored in the file

                var holder = holderField.GetValue(__instance) as GameObject;
                if (holder == null || holder.transform.childCount == 0) return;

                // The last child of the holder is taken as the slot this call just added.
                Transform stored = holder.transform.GetChild(holder.transform.childCount - 1)
                    .Find("Background/StoredMoney");
                var original = stored != null ? stored.GetComponent<TMP_Text>() : null;
                if (original == null) return;

                // Visibility of the original is read before the clone, which is always activated.
                bool visible = stored.gameObject.activeSelf;
                // The clone keeps the original's font, size, alignment and local position under
                // the same parent.
                var go = UnityEngine.Object.Instantiate(stored.gameObject, stored.parent, false);
                go.name = OverlayName;
                go.SetActive(true);
                var t = go.GetComponent<TMP_Text>();
                t.text = Plugin.FormatMoney(scrap, false);

                Color color;
                // The color changes only when ColorTag parses as an HTML color.
                if (ColorUtility.TryParseHtmlString(Plugin.ColorTag, out color)) t.color = color;

                if (visible)
                {
                    // Shift the copy past the original text, by alignment.
                    float measure = original.GetPreferredValues(original.text).x;
                    float money = t.GetPreferredValues(t.text).x;
                    float pad = t.fontSize * 0.4f;
                    float shift;
                    // Example with measure 60, money 40 and pad 8: center gives 58, right gives
                    // 48, and left gives 68, each putting the clone just past the original.
                    switch (t.horizontalAlignment)
                    {
                        case HorizontalAlignmentOptions.Center:
                            shift = (measure + money) * 0.5f + pad;
                            break;
                        case HorizontalAlignmentOptions.Right:
                            shift = money + pad;
                            break;
                        default:
                            shift = measure + pad;
                            break;
                    }
                    // Added to the copied position, so the shift is relative to where the original
                    // sits.
                    t.rectTransform.anchoredPosition += new Vector2(shift, 0f);
                }
            }
            catch (Exception e)
            {
                if (errorLogged) return;
                errorLogged = true;
                Plugin.Log.LogWarning("OverworkedUI display error: " + e);
            }
        }

        /// <summary>
        /// Separate from SaveSlotDisplay's flag, so each class logs its own first error.
        /// </summary>
        private static bool errorLogged;
    }
}
