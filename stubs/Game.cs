/*
 * STAND-IN for the game's own types (global namespace). The game cannot be had here, so this is a
 * plain replacement with only the members the plug-in and the host's example call. The methods the
 * plug-in patches are kept out of line so that Harmony can patch them. What they do is what the
 * plug-in relies on: the terminal's submit step, the orbit save and reset through ES3, the props
 * despawned at the end of a round, and a save slot's stats line.
 */
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int playSyncedClip = -1;
    public bool overrideOptions;
}

public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText = null!;
    public int textAdded;
    public TerminalNode? currentNode;
    public bool terminalInUse;
    public AudioClip[] syncedAudios = new AudioClip[0];
    public TMP_Text topRightText = null!;
    public int groupCredits;
    /// <summary>Stand-in only: the clip the last node played, or null.</summary>
    public AudioClip? lastPlayedClip;

    /// <summary>The game's own words are not part of the stand-in: every word is unknown to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "[The word was not understood.]\n\n";
        node.clearPreviousText = true;
        return node;
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + node.displayText;
        textAdded = 0;
        lastPlayedClip = node.playSyncedClip >= 0 && node.playSyncedClip < syncedAudios.Length
            ? syncedAudios[node.playSyncedClip] : null;
    }

    /// <summary>The step the game runs on Enter: the typed text joins the screen, then it is parsed.</summary>
    public void OnSubmit(string typed)
    {
        screenText.text += typed;
        textAdded = typed.Length;
        LoadNewNode(ParsePlayerSentence());
    }

    // The game's own per-frame terminal work is not part of the stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class Item : ScriptableObject
{
    public bool isScrap;
    public string itemName = "";
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties = null!;
    public int scrapValue;
    public bool deactivated, itemUsedUp, isHeld, isHeldByEnemy;
}

public class GiftBoxItem : GrabbableObject
{
    // The value of the item inside; the game rolls it, the host's example sets it.
    private int objectInPresentValue;
}

public class PlayerPhysicsRegion : MonoBehaviour
{
    public Transform physicsTransform = null!;
}

public class VehicleController : NetworkBehaviour
{
    public bool magnetedToShip;
    public PlayerPhysicsRegion? physicsRegion;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; } = null!;
    public bool isChallengeFile, beganLoadingNewLevel, inShipPhase = true, allPlayersDead;
    public Collider shipInnerRoomBounds = null!;
    public float companyBuyingRate = 1f;
    /// <summary>Stand-in only: the days played, which the save writes as Stats_DaysSpent.</summary>
    public int daysSpent;

    private void Awake() => Instance = this;

    // The host loads the ship's items from the save file as the level starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) LoadShipGrabbableItems();
    }

    // The ship's saved items are not part of the stand-in; the credits and days are.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems()
    {
        Terminal terminal = FindObjectOfType<Terminal>();
        string file = GameNetworkManager.Instance.currentSaveFileName;
        if (terminal != null) terminal.groupCredits = ES3.Load("GroupCredits", file, terminal.groupCredits);
        daysSpent = ES3.Load("Stats_DaysSpent", file, daysSpent);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; } = null!;
    public bool dungeonIsGenerating;

    private void Awake() => Instance = this;

    // Scrap outside the ship is lost at the end of a day, and all of it when every player died.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        StartOfRound sor = StartOfRound.Instance;
        bool all = despawnAllItems || sor.allPlayersDead;
        foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
            if (g.NetworkObject != null && g.NetworkObject.IsSpawned
                && (all || !sor.shipInnerRoomBounds.bounds.Contains(g.transform.position)))
                g.NetworkObject.Despawn(true);
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; } = null!;
    public int daysUntilDeadline = 3, quotaFulfilled, profitQuota = 130;

    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; } = null!;
    public bool isHostingGame;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        if (!isHostingGame || StartOfRound.Instance == null) return;
        Terminal terminal = FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
        ES3.Save("Stats_DaysSpent", StartOfRound.Instance.daysSpent, currentSaveFileName);
    }

    // Game over: the save starts again with the starting credits and no days played.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        if (!isHostingGame) return;
        ES3.Save("GroupCredits", 60, currentSaveFileName);
        ES3.Save("Stats_DaysSpent", 0, currentSaveFileName);
    }
}

public class SaveFileUISlot : MonoBehaviour
{
    /// <summary>Which slot this is: 0 shows LCSaveFile1.</summary>
    public int fileNum;
    private TMP_Text fileStatsText = null!;
    private string fileString = "";

    private void Awake()
    {
        var stats = new GameObject("StatsText", typeof(RectTransform));
        stats.transform.SetParent(transform, false);
        fileStatsText = stats.AddComponent<TextMeshProUGUI>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        fileString = "LCSaveFile" + (fileNum + 1);
        fileStatsText.text = ES3.FileExists(fileString)
            ? "$" + ES3.Load("GroupCredits", fileString, 0) + "\nDays: " + ES3.Load("Stats_DaysSpent", fileString, 0)
            : "";
    }
}

public class MenuManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableUIPanel(GameObject enablePanel) => enablePanel.SetActive(true);
}

public class DepositItemsDesk : NetworkBehaviour
{
    // The sale every player sees: the new credits and the profit toward the quota.
    public void SellItemsClientRpc(int itemProfit, int newGroupCredits, int itemsSold, float buyingRate)
    {
        Terminal terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCredits;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.quotaFulfilled += itemProfit;
    }
}
