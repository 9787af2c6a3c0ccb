/*
 * Handles the host-side life cycle of the stored value: loading it with the ship items, raising it
 * by deleting ship scrap, saving it at the orbit save, and zeroing it on a save reset or a wipe.
 * On save, the prefix first runs the automatic deposit when ShouldAutoDeposit allows it. The
 * postfix then writes the possibly larger value under the mod's save key, and both are gated by
 * the same CanSave checks. ScrapProcessor.Run narrows every grabbable object down to free,
 * non-excluded, spawned scrap in the ship or on a docked cruiser, despawns it, and adds the sum
 * through SetVirtual, which also updates clients.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace DepositSell;

// ---------------------------------------------------------------------------
// Savefile side: orbit save -> optional deposit -> store the stored scrap in the save file.
// ---------------------------------------------------------------------------
[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame))]
internal static class SavePatch
{
    private static bool CanSave(GameNetworkManager gnm, out StartOfRound sor)
    {
        sor = StartOfRound.Instance;
        // Only the hosting peer saves, only in orbit, and never for a challenge file or while a
        // new level is loading or its dungeon is generating.
        return gnm.isHostingGame && sor != null && sor.inShipPhase &&
               !sor.isChallengeFile && !sor.beganLoadingNewLevel &&
               RoundManager.Instance != null && !RoundManager.Instance.dungeonIsGenerating;
    }

    // Before the game collects the data: run the automatic deposit
    private static void Prefix(GameNetworkManager __instance)
    {
        try
        {
            if (!Plugin.ShouldAutoDeposit()) return;
            if (!CanSave(__instance, out StartOfRound sor)) return;
            // Count and total are discarded here, since Run already updates the stored value.
            ScrapProcessor.Run(sor, out _, out _);
        }
        catch (Exception ex) { Plugin.Log.LogError($"Deposit failed: {ex}"); }
    }

    // After the save: write the stored value into the save file
    private static void Postfix(GameNetworkManager __instance)
    {
        try
        {
            if (!CanSave(__instance, out _)) return;
            // Applies the same checks as the prefix, so nothing is written for a challenge file,
            // which LoadPatch loads as 0.
            ES3.Save(Plugin.SaveKey, Plugin.VirtualScrap, __instance.currentSaveFileName);
        }
        catch (Exception ex) { Plugin.Log.LogError($"Save failed: {ex}"); }
    }
}

/// <summary>Scrap processing: deletes ship scrap and adds its value to the stored scrap.</summary>
internal static class ScrapProcessor
{
    /// <summary>
    /// Private field looked up by reflection. If it is not found it stays null, and DepositValue
    /// then uses the box's own value.
    /// </summary>
    private static readonly FieldInfo GiftValueField =
        AccessTools.Field(typeof(GiftBoxItem), "objectInPresentValue");

    /// <summary>Held scrap skipped by the last deposit pass (for the client message).</summary>
    internal static int SkippedHeldCount;

    /// <summary>Value a scrap contributes: for a gift box, optionally the item inside instead of the box itself.</summary>
    private static int DepositValue(GrabbableObject g)
    {
        // Example: a box worth 10 holding an item worth 80 deposits 80 with the option on. It
        // deposits 10 with the option off or when the stored inner value is 0.
        if (g is GiftBoxItem && Plugin.CfgGiftContentValue.Value && GiftValueField != null)
        {
            try
            {
                int inner = (int)GiftValueField.GetValue(g);
                if (inner > 0) return inner;
            }
            catch { /* field layout changed: fall back to the box's own value */ }
        }
        return g.scrapValue;
    }

    /// <summary>True if the item sits on a cruiser that is magnetized to the ship.</summary>
    private static bool IsInAttachedCruiser(GrabbableObject g, List<VehicleController> cruisers)
    {
        for (int i = 0; i < cruisers.Count; i++)
        {
            VehicleController c = cruisers[i];
            // Items parented either to the cruiser itself or to its physics region count as
            // aboard, even when they lie outside the ship's bounds.
            if (g.transform.IsChildOf(c.transform)) return true;
            PlayerPhysicsRegion region = c.physicsRegion;
            if (region != null && region.physicsTransform != null && g.transform.IsChildOf(region.physicsTransform)) return true;
        }
        return false;
    }

    /// <summary>Deletes all free scrap items inside the ship (incl. docked cruiser) and adds the sum (minus skipped Shotgun/Knife) to the virtual sum.</summary>
    internal static void Run(StartOfRound sor, out int count, out long total, bool ignoreBlacklist = false)
    {
        // The bounds of the ship interior's collider serve as the in-ship test, and only each
        // item's position is checked against them.
        Bounds bounds = sor.shipInnerRoomBounds.bounds;

        total = 0;
        count = 0;
        // This is reset on every call, so it describes only the latest pass.
        SkippedHeldCount = 0;

        var cruisers = new List<VehicleController>();
        // Only cruisers magnetized to the ship are collected, so items on a cruiser parked
        // elsewhere are left alone.
        foreach (VehicleController c in UnityEngine.Object.FindObjectsOfType<VehicleController>())
            if (c != null && c.magnetedToShip) cruisers.Add(c);

        var items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        for (int i = 0; i < items.Length; i++)
        {
            GrabbableObject g = items[i];
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap) continue;

            // Scrap worth 0 or less is skipped, together with deactivated or used-up items.
            int value = DepositValue(g);
            if (g.deactivated || g.itemUsedUp || value <= 0) continue;
            NetworkObject no = g.NetworkObject;
            // Only spawned network objects can be despawned.
            if (no == null || !no.IsSpawned) continue;

            if (!bounds.Contains(g.transform.position) && !IsInAttachedCruiser(g, cruisers)) continue;

            // The type is compared by name, so no reference to the ragdoll type is needed.
            if (g.GetType().Name == "RagdollGrabbableObject") continue; // ragdolls may not be deleted

            string itemName = g.itemProperties.itemName;
            if (Plugin.IsAlwaysExcluded(itemName)) continue;       // Shotgun/Knife: never deleted
            if (!ignoreBlacklist && Plugin.IsBlacklisted(itemName)) continue; // blacklist

            // This check comes after every exclusion, so SkippedHeldCount counts only items that
            // would otherwise have been deleted.
            if (g.isHeld || g.isHeldByEnemy)
            {
                // Held scrap is not deleted; it is counted and left up to the player.
                SkippedHeldCount++;
                continue;
            }

            // The item is marked deactivated before despawning so that a later pass skips it. If
            // Despawn throws, the flag is reverted and the item adds to neither total nor count.
            g.deactivated = true;
            try
            {
                no.Despawn(true);
                total += value;
                count++;
            }
            catch (Exception ex)
            {
                g.deactivated = false;
                Plugin.Log.LogWarning("Despawn failed: " + ex.Message);
            }
        }

        if (count > 0)
        {
            // The sum is done in long and then clamped. For example, a stored 2,147,483,000 plus
            // 1,000 gives int.MaxValue instead of wrapping negative. When nothing was deposited,
            // the value and clients are left untouched.
            Plugin.SetVirtual((int)Math.Min(Plugin.VirtualScrap + total, int.MaxValue));
            Plugin.Log.LogInfo($"Deposited {count} scrap items (${total}). Stored total: ${Plugin.VirtualScrap}");
        }
    }
}

/// <summary>Host: reads the stored scrap from the save file when the ship items are loaded.</summary>
[HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
internal static class LoadPatch
{
    private static void Postfix()
    {
        try
        {
            if (!Plugin.IsHost) return;
            StartOfRound sor = StartOfRound.Instance;
            // A challenge file never keeps a stored value.
            if (sor == null || sor.isChallengeFile)
            {
                Plugin.SetVirtual(0);
                return;
            }
            // A save file without the key loads as 0, and SetVirtual also passes the loaded value
            // on to clients.
            Plugin.SetVirtual(ES3.Load(Plugin.SaveKey, GameNetworkManager.Instance.currentSaveFileName, 0));
            Plugin.Log.LogInfo($"Loaded stored scrap: ${Plugin.VirtualScrap}");
        }
        catch (Exception ex)
        {
            // On any load error the value is zeroed rather than left over from a previous save.
            Plugin.SetVirtual(0);
            Plugin.Log.LogError($"Load failed: {ex}");
        }
    }
}

/// <summary>Host: clears the stored scrap when the save values are reset.</summary>
[HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
internal static class ResetPatch
{
    private static void Postfix(GameNetworkManager __instance)
    {
        try
        {
            if (!__instance.isHostingGame) return;
            Plugin.SetVirtual(0);
            // The key is removed too, so the old value cannot be reloaded from that save file.
            ES3.DeleteKey(Plugin.SaveKey, __instance.currentSaveFileName);
        }
        catch (Exception ex) { Plugin.Log.LogError($"Reset failed: {ex}"); }
    }
}

/// <summary>Host: resets the stored scrap when every player died (unless KeepStoredScrapOnWipe is set).</summary>
[HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
internal static class WipePatch
{
    private static void Prefix()
    {
        try
        {
            if (!Plugin.IsHost) return;
            // With KeepStoredScrapOnWipe on, nothing is reset.
            if (Plugin.CfgKeepOnWipe.Value) return;
            StartOfRound sor = StartOfRound.Instance;
            // As a prefix, this drops the value right as the round's props are despawned, and only
            // on a day where allPlayersDead is set.
            if (sor == null || !sor.allPlayersDead || sor.isChallengeFile) return;
            // When the value is already 0, the log and the broadcast are skipped.
            if (Plugin.VirtualScrap <= 0) return;
            Plugin.Log.LogInfo($"All players died: stored scrap ${Plugin.VirtualScrap} -> 0 (saved at the next orbit save).");
            // Only memory changes here; SavePatch writes the 0 at the next orbit save.
            Plugin.SetVirtual(0);
        }
        catch (Exception ex) { Plugin.Log.LogError($"Wipe reset failed: {ex}"); }
    }
}
