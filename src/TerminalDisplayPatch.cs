/*
 * While a player uses the terminal and the mod is active, this replaces the top-right credits text
 * with two lines: credits and the colored stored value. Otherwise it restores the plain credits
 * text once. The static cache fields remember the last inputs, so the string is rebuilt only when
 * one of them changes.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DepositSell;

/// <summary>
/// Terminal credit display: shows two lines (credits + stored scrap in the stored scrap color).
/// Modified only while terminal.terminalInUse is true; otherwise the vanilla credits text is restored.
/// </summary>
[HarmonyPatch(typeof(Terminal), "Update")]
internal static class TerminalDisplayPatch
{
    static bool modified;
    static string desired = "";
    static int lastCredits = int.MinValue, lastScrap = int.MinValue;
    static string? lastColor;

    static void Postfix(Terminal __instance)
    {
        TMP_Text text = __instance.topRightText;
        if (text == null) return;

        if (!__instance.terminalInUse || !Plugin.Active)
        {
            // The modified flag makes the restore happen once, on leaving; for example, 60 credits
            // gives '$60'.
            if (modified) { modified = false; text.text = "$" + __instance.groupCredits; }
            return;
        }

        // The display only changes when credits, stored scrap or color change:
        // rebuild the string then, instead of re-allocating it every frame.
        int credits = __instance.groupCredits, scrap = Plugin.VirtualScrap;
        string color = Plugin.CurrentColor;
        if (credits != lastCredits || scrap != lastScrap || color != lastColor)
        {
            lastCredits = credits; lastScrap = scrap; lastColor = color;
            // Example: 60 credits, 250 stored and color #FFD84D give '$60' above
            // '<color=#FFD84D>$250</color>'.
            desired = "$" + credits + "\n<color=" + color + ">$" + scrap + "</color>";
        }

        if (text.text != desired) text.text = desired;
        modified = true;
    }
}
