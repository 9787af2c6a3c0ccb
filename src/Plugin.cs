/*
 * Sets up the configuration, the Harmony patches and the shared in-memory state that the other
 * files read and write. Awake binds the settings and wires change handlers that keep the two
 * auto-deposit stages consistent and re-broadcast the color. It then parses the blacklist and
 * color once and applies the patches. VirtualScrap is the single stored value: each change made
 * through SetVirtual is clamped at zero and, on the host, pushed to clients. The helpers decide
 * who may use the mod, when the automatic deposit runs, which item names are spared from deletion,
 * and how amounts are shortened for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace DepositSell;

/// <summary>
/// All mod state lives in static members, so patches and network handlers reach it without a plugin
/// instance.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("dev.timmywastor.overworkedUI", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "DepositSell";
    public const string Name = "Deposit Sell";
    public const string Version = "1.0.0";
    internal static ManualLogSource Log = null!;

    // Current value of the stored scrap (the part of the quota ledger created by deposits).
    internal static int VirtualScrap;
    /// <summary>
    /// Key under which the host writes and reads the value in the current save file through ES3.
    /// </summary>
    internal const string SaveKey = "DepositSell_VirtualScrap";

    // Multiplayer state. Host: any loaded copy of this mod counts as "has mod".
    // Client: set when the host's state broadcast / command result arrives.
    internal static bool HostHasMod;
    /// <summary>
    /// Stays null until a state message with a parsable color arrives, and Net.Setup resets it on
    /// each level load; while it is null, CurrentColor falls back to the local ColorTag.
    /// </summary>
    internal static string? HostColorTag;

    // Config
    internal static ConfigEntry<bool> CfgAutoDepositDaily = null!;
    internal static ConfigEntry<bool> CfgAutoDepositDeadline = null!;
    internal static ConfigEntry<bool> CfgGiftContentValue = null!;
    internal static ConfigEntry<string> CfgBlacklist = null!;
    internal static ConfigEntry<string> CfgColor = null!;
    internal static ConfigEntry<bool> CfgAllowClientCommands = null!;
    internal const int SellSoundIndex = 0;
    internal static ConfigEntry<bool> CfgSmallSellWithVanilla = null!;
    internal static ConfigEntry<bool> CfgKeepOnWipe = null!;
    /// <summary>
    /// Holds trimmed, lower-cased entries, rebuilt by ParseBlacklist at start and on every change
    /// of the setting.
    /// </summary>
    private static string[] blacklist = Array.Empty<string>();
    /// <summary>
    /// After ParseColor this is always a normalized '#RRGGBB' string, so it can go straight into
    /// rich-text color tags and the state message.
    /// </summary>
    internal static string ColorTag = DefaultColor;
    private const string DefaultColor = "#FFD84D";
    /// <summary>
    /// Client ids that sent a hello to this host; Net.Setup clears the set on every level load.
    /// </summary>
    internal static readonly HashSet<ulong> ModdedClients = new();

    private void Awake()
    {
        Log = Logger;
        gameObject.hideFlags = HideFlags.HideAndDontSave; // keep the plugin object alive while the game scene unloads

        // Stage 1: "AutoDepositOnDeadline" deposits every scrap item in the ship at the orbit save while
        //   the quota deadline is 0 days away.
        CfgAutoDepositDeadline = Config.Bind("General", "AutoDepositOnDeadline", false,
            "Stage 1. If true, all scrap in the ship is automatically deleted and added to the stored scrap at the orbit save when the quota deadline is 0 days away. "
            + "If false, only the 'deposit' terminal command converts scrap. (Host setting)");
        // Stage 2: "AutoDepositAtDayEnd" requires stage 1 and switches the automatic deposit from the deadline day
        //   only to EVERY day, i.e. it also runs at each ordinary orbit save.
        CfgAutoDepositDaily = Config.Bind("General", "AutoDepositAtDayEnd", false,
            "Stage 2. Requires AutoDepositOnDeadline to be enabled first. If true, the automatic deposit runs every day "
            + "(at every orbit save), not only on the deadline day. (Host setting)");
        CfgGiftContentValue = Config.Bind("General", "GiftBoxContentValue", true,
            "If true (default), a gift box is deposited with the value of the item inside it. If false, or if the content value is unknown, the gift box's own scrap value is used. (Host setting)");
        CfgKeepOnWipe = Config.Bind("General", "KeepStoredScrapOnWipe", false,
            "If false (default), the stored scrap is reset to 0 when every player dies in a day (a wipe), at the same moment vanilla loses the scrap. "
            + "The reset is written to the save file at the next vanilla save in orbit. If true, the stored scrap is kept even after a wipe. (Host setting)");
        CfgBlacklist = Config.Bind("General", "Blacklist", "Gift",
            "Item names that are not deleted/deposited by 'deposit' or the auto deposit (comma separated, case-insensitive, partial match). "
            + "'all deposit' ignores this list. Shotgun and Knife are always excluded regardless of this setting. Example: Gold bar,Brass bell (Host setting)");
        CfgColor = Config.Bind("Display", "StoredScrapColor", DefaultColor,
            "Color of the stored scrap number on the terminal and in the save slot list. Hex like #FFD84D or a color name like yellow. Clients use the host's color. (Host setting)");
        CfgAllowClientCommands = Config.Bind("General", "AllowClientCommands", false,
            "If true, clients that have this mod installed can use the terminal commands (sell / deposit) too. If false (default), only the host can use them; clients see the stored scrap but their commands are refused. (Host setting)");
        CfgSmallSellWithVanilla = Config.Bind("Sell", "AllowSmallSellWithVanillaClients", false,
            "Selling $1-$3 is always possible when every connected client has this mod (or you are alone). "
            + "If a client WITHOUT this mod is connected, the vanilla Company can play its attack animation on that client for sales of $3 or less, so the minimum is $4 by default. "
            + "Set true to allow $1-$3 anyway. (Host setting)");

        // The list is re-parsed live, so an edit applies to the next deposit without a restart.
        CfgBlacklist.SettingChanged += (_, _) => ParseBlacklist();
        // Turning stage 1 off also turns stage 2 off, so the daily deposit never stays enabled
        // without the deadline deposit.
        CfgAutoDepositDeadline.SettingChanged += (_, _) =>
        {
            if (!CfgAutoDepositDeadline.Value && CfgAutoDepositDaily.Value) CfgAutoDepositDaily.Value = false;
        };
        CfgAutoDepositDaily.SettingChanged += (_, _) =>
        {
            // Enabling stage 2 alone is reverted. Assigning the value fires this handler again,
            // but the condition is then false, so it stops after one extra round.
            if (CfgAutoDepositDaily.Value && !CfgAutoDepositDeadline.Value)
            {
                CfgAutoDepositDaily.Value = false;
                Log.LogWarning("AutoDepositAtDayEnd needs AutoDepositOnDeadline to be enabled first.");
            }
        };
        CfgColor.SettingChanged += (_, _) =>
        {
            ParseColor();
            // Clients learn the new color only through a state message, so the host sends one at
            // once.
            if (IsHost) Net.BroadcastState();
        };
        // Both parses run here because the change handlers fire only on later edits.
        ParseBlacklist();
        ParseColor();

        var harmony = new Harmony(Guid);
        // Applies every [HarmonyPatch] class in this assembly, including the save, load, wipe,
        // network-setup and terminal patches.
        harmony.PatchAll();
        SaveSlotDisplay.TryPatch(harmony);
        SaveSlotDisplay.Init(this);
        OverworkedUiSupport.TryPatch(harmony);
        Log.LogInfo($"{Name} {Version} loaded (autoDeposit: deadline={CfgAutoDepositDeadline.Value}/daily={CfgAutoDepositDaily.Value}, blacklist: {string.Join(", ", blacklist)})");
    }

    private static void ParseBlacklist()
    {
        // Example: ' Gold bar, ,Brass bell' becomes ['gold bar', 'brass bell']. Empty entries are
        // split away, and whitespace-only ones are trimmed to nothing and then filtered out.
        blacklist = CfgBlacklist.Value
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().ToLowerInvariant())
            .Where(s => s.Length > 0).ToArray();
    }

    private static void ParseColor()
    {
        // Accepts hex or Unity color names and normalizes them to upper-case hex without alpha, so
        // 'red' gives '#FF0000' and '#ffd84d' gives '#FFD84D'. Anything unparsable falls back to
        // the default and logs a warning.
        if (ColorUtility.TryParseHtmlString(CfgColor.Value.Trim(), out Color c))
            ColorTag = "#" + ColorUtility.ToHtmlStringRGB(c);
        else
        {
            ColorTag = DefaultColor;
            Log?.LogWarning($"Invalid StoredScrapColor '{CfgColor.Value}'. Using #FFD84D.");
        }
    }

    /// <summary>
    /// False while no NetworkManager exists, so host-only paths do nothing there.
    /// </summary>
    internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    /// <summary>
    /// A client shows the host's color once it has arrived and its own setting until then.
    /// </summary>
    internal static string CurrentColor => IsHost ? ColorTag : (HostColorTag ?? ColorTag);

    /// <summary>
    /// Example: with stage 1 on and stage 2 off, daysUntilDeadline 1 gives false and 0 gives true.
    /// Without a TimeOfDay instance the result is false.
    /// </summary>
    internal static bool ShouldAutoDeposit()
    {
        if (!CfgAutoDepositDeadline.Value) return false;
        if (CfgAutoDepositDaily.Value) return true;
        var tod = TimeOfDay.Instance;
        return tod != null && tod.daysUntilDeadline <= 0;
    }

    /// <summary>
    /// narrow lowers the shortening threshold from one million to one thousand. For example, 950
    /// gives '$950', and 1500 gives '$1500', or '$1.5K' when narrow. 2,345,678 gives '$2.35M', and
    /// int.MaxValue gives '$2.15B'. The invariant culture keeps the decimal point a dot.
    /// </summary>
    internal static string FormatMoney(int v, bool narrow = false)
    {
        if (v < (narrow ? 1000 : 1_000_000)) return "$" + v;
        if (v < 1_000_000) return "$" + (v / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "K";
        if (v < 1_000_000_000) return "$" + (v / 1_000_000f).ToString("0.##", CultureInfo.InvariantCulture) + "M";
        return "$" + (v / 1_000_000_000f).ToString("0.##", CultureInfo.InvariantCulture) + "B";
    }

    // True if every connected non-host player has this mod (solo host counts as ok).
    internal static bool AllClientsHaveMod()
    {
        // A client or a missing manager gets false. A host with no other connections finds nothing
        // in the loop and gets true.
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return false;
        foreach (var id in nm.ConnectedClientsIds)
        {
            // The host is listed among the connected ids itself but never sends a hello, so it is
            // skipped.
            if (id == NetworkManager.ServerClientId) continue;
            if (!ModdedClients.Contains(id)) return false;
        }
        return true;
    }

    /// <summary>The mod is usable: we are the host, or the host has it too.</summary>
    internal static bool Active => IsHost || HostHasMod;

    // Single exclusion list: any item whose name CONTAINS one of these (case-insensitive) is never
    // deposited - and therefore never deleted from the game.
    private static readonly string[] alwaysExcluded = { "shotgun", "knife" };
    private static bool ContainsAny(string? itemName, string[] keys)
    {
        // A null or empty name matches nothing, so such an item is neither always excluded nor
        // blacklisted.
        if (string.IsNullOrEmpty(itemName)) return false;
        for (int i = 0; i < keys.Length; i++)
            if (itemName!.IndexOf(keys[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
    internal static bool IsAlwaysExcluded(string itemName) => ContainsAny(itemName, alwaysExcluded);
    /// <summary>Name filter list: "gift" etc. (user setting; 'all deposit' ignores it).</summary>
    internal static bool IsBlacklisted(string itemName) => ContainsAny(itemName, blacklist);

    internal static void SetVirtual(int value)
    {
        // Negative inputs are stored as 0; for example, SetVirtual(-40) stores 0.
        VirtualScrap = Math.Max(0, value);
        if (IsHost) Net.BroadcastState();
    }
}
