/*
 * Recognizes the mod's terminal words and routes them. A prefix on Terminal.ParsePlayerSentence
 * takes the text just typed. If it is a command, the host runs it through Execute, and other
 * players send it with Net.SendCommand and see a waiting message. Results become TerminalNodes
 * through MakeNode; ShowResult shows a later result on a terminal that is in use.
 */
using UnityEngine;

namespace DepositSell
{
    // The outcome of a terminal command: its text and synced sound.
    internal struct Result
    {
        public string Text;
        /// <summary>
        /// Index into the terminal's syncedAudios; -1 plays nothing.
        /// </summary>
        public int Sound;

        public static Result Fail(string text) => new Result { Text = text, Sound = -1 };
        public static Result Ok(string text, int sound = -1) => new Result { Text = text, Sound = sound };
    }

    internal static class Commands
    {
        /// <summary>
        /// Any prefix of "deposit" that is at least three letters long: "dep" and "deposit" match,
        /// but "de" and "deposits" do not.
        /// </summary>
        internal static bool IsDeposit(string word) =>
            word.Length >= 3 && "deposit".StartsWith(word, System.StringComparison.Ordinal);

        /// <summary>
        /// "all" must be exact and come first, e.g. "all dep".
        /// </summary>
        internal static bool IsAllDeposit(string[] parts) =>
            parts.Length >= 2 && parts[0] == "all" && IsDeposit(parts[1]);

        internal static bool IsOvertime(string[] parts) => parts.Length > 0 && parts[0] == "ot";

        /// <summary>
        /// "sell" and "ot" must be the whole first word.
        /// </summary>
        internal static bool IsCommand(string[] parts)
        {
            return parts.Length > 0 && (parts[0] == "sell" || IsOvertime(parts) || IsDeposit(parts[0]) || IsAllDeposit(parts));
        }

        /// <summary>
        /// Needs a non-empty parts array; anything other than sell or ot falls through to deposit,
        /// with the blacklist ignored only for the "all" form.
        /// </summary>
        internal static Result Execute(Terminal terminal, string[] parts)
        {
            if (parts[0] == "sell") return SellLogic.Handle(terminal, parts);
            if (IsOvertime(parts)) return SellLogic.OvertimeInfo(terminal);
            return DepositLogic.Handle(ignoreBlacklist: IsAllDeposit(parts));
        }

        internal static TerminalNode MakeNode(Terminal terminal, string text, int sound)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            // Two newlines are added after the text.
            node.displayText = text + "\n\n";
            node.clearPreviousText = true;
            // A sound index outside the clip array becomes -1, e.g. index 5 with three clips.
            bool hasSound = terminal != null && terminal.syncedAudios != null
                            && sound >= 0 && sound < terminal.syncedAudios.Length;
            node.playSyncedClip = hasSound ? sound : -1;
            return node;
        }

        // Shows a result on the terminal while it is in use.
        internal static void ShowResult(string text, int sound)
        {
            // Nothing is shown unless a terminal exists and is in use.
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            if (terminal == null || !terminal.terminalInUse) return;
            terminal.LoadNewNode(MakeNode(terminal, text, sound));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class CommandPatch
    {
        /// <summary>
        /// Returning true lets the game parse the input; returning false with __result set replaces
        /// the game's parse.
        /// </summary>
        private static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                if (!Plugin.Active) return true;

                // A node with its own options handles the input itself.
                if (__instance.currentNode != null && __instance.currentNode.overrideOptions)
                    return true;

                string screen = __instance.screenText.text;
                // The count of characters just typed; the range check keeps the Substring below
                // within the screen text.
                int added = __instance.textAdded;
                if (added <= 0 || added > screen.Length) return true;

                // The text the player just typed.
                string[] parts = screen.Substring(screen.Length - added)
                    .Trim().ToLowerInvariant().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (!Commands.IsCommand(parts)) return true;

                if (Plugin.IsHost)
                {
                    Result result = Commands.Execute(__instance, parts);
                    __result = Commands.MakeNode(__instance, result.Text, result.Sound);
                }
                else
                {
                    // Words are rejoined with single spaces before they are sent.
                    Net.SendCommand(string.Join(" ", parts));
                    __result = Commands.MakeNode(__instance, "Waiting for the host...", -1);
                }
                return false; // handled - swallow the word
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("terminal command failed: " + e);
                // On any error, the game parses the input as usual.
                return true;
            }
        }
    }
}
