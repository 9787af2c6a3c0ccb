/*
 * Puts each save file's stored virtual scrap next to the money line of the main menu's save slot
 * stats, as a separate overlay text. Values reach the screen two ways. The SaveFileUISlot.OnEnable
 * postfix looks up its slot's file name in the cached entries. The Pump coroutine scans every
 * active TMP_Text, matching any "$credits / Days: n" block against the cached credits and days.
 * RequestRefresh only sets flags (filesDirty, scanPasses); Pump does the work in order: ES3 reads
 * first, then the text scan, then idle polling of tracked texts. The files, tracked and overlays
 * dictionaries are shared by both paths, and a scene load clears the last two.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DepositSell
{
    // Adds the virtual scrap stored in each save file to the main-menu save
    // slot stats, as an overlay text in the same font and size. Values come
    // from cached ES3 reads, taken one per frame; texts are scanned a few
    // per frame.
    internal static class SaveSlotDisplay
    {
        /// <summary>
        /// Cached values from one save file, built by RefreshFiles and read by Postfix and
        /// TryFindVirtual.
        /// </summary>
        struct FileEntry
        {
            /// <summary>
            /// ES3 timestamp of the file when it was read; an equal timestamp on the next refresh
            /// skips reloading it.
            /// </summary>
            public DateTime Stamp;
            public int Credits;
            public int Days;
            public int Virtual; // -1 = unreadable
            /// <summary>
            /// True only when GroupCredits loaded as a non-negative number; invalid entries are
            /// never matched or shown.
            /// </summary>
            public bool Valid;
        }

        // Name of the text overlay that shows the virtual scrap.
        private const string OverlayName = "DepositSellVirtual";

        /// <summary>
        /// Reflection on the slot's private fields; a null here makes TryPatch skip the OnEnable
        /// patch, since Postfix uses both without null checks.
        /// </summary>
        static readonly FieldInfo StatsField = AccessTools.Field(typeof(SaveFileUISlot), "fileStatsText");
        static readonly FieldInfo FileStringField = AccessTools.Field(typeof(SaveFileUISlot), "fileString");

        // A "$<credits>" line followed by a "Days: <n>" line.
        static readonly Regex StatsRegex = new Regex(@"^\s*\$\s?(\d[\d,]*)[^\r\n]*[\r\n]+\s*Days:\s*(\d+)", RegexOptions.Compiled);
        /// <summary>
        /// Strips rich-text tags before parsing, so "&lt;b&gt;$1,200&lt;/b&gt;" is read as
        /// "$1,200".
        /// </summary>
        static readonly Regex TagRegex = new Regex(@"<[^>]*>", RegexOptions.Compiled);
        /// <summary>
        /// Accepts "LCSaveFile" followed only by digits, e.g. "LCSaveFile12", but not
        /// "LCSaveFile1.bak".
        /// </summary>
        static readonly Regex SaveFileNameRegex = new Regex(@"^LCSaveFile\d+$", RegexOptions.Compiled);
        /// <summary>
        /// Keyed by save file name; only RefreshFiles writes it.
        /// </summary>
        static readonly Dictionary<string, FileEntry> files = new Dictionary<string, FileEntry>();
        /// <summary>
        /// Set by RequestRefresh and cleared by Pump just before it calls RefreshFiles.
        /// </summary>
        static bool filesDirty;
        /// <summary>
        /// Keyed by TMP_Text instance id; holds every text that was evaluated as a stats block, so
        /// Watch can poll it for changes.
        /// </summary>
        static readonly Dictionary<int, Tracked> tracked = new Dictionary<int, Tracked>();
        /// <summary>
        /// LastText is the text at the last evaluation, Virtual is the value shown (-1 when
        /// hidden), and ByFile marks a value set by Postfix from the slot's file name.
        /// </summary>
        sealed class Tracked
        {
            public TMP_Text Text;
            public string LastText;
            public int Virtual;
            public bool ByFile;
        }

        // text instance id -> overlay, created on first use.
        static readonly Dictionary<int, TMP_Text> overlays = new Dictionary<int, TMP_Text>();
        /// <summary>
        /// Pending scan passes: a pass taken at 2 waits three frames and a pass taken at 1 waits
        /// one real second, so each request gives an early scan and a later one.
        /// </summary>
        static int scanPasses;
        /// <summary>
        /// One warning per session for the whole class; later exceptions are swallowed silently.
        /// </summary>
        static bool errorLogged;

        static void LogOnce(Exception e)
        {
            if (errorLogged) return;
            errorLogged = true;
            Plugin.Log.LogWarning("Save slot display error: " + e);
        }

        // Marks the cached file values stale and queues a scan.
        private static void RequestRefresh()
        {
            filesDirty = true;
            RequestScan();
        }

        /// <summary>
        /// Raises the count to 2 instead of adding to it, so many requests in a row still give just
        /// the two passes.
        /// </summary>
        private static void RequestScan()
        {
            if (scanPasses < 2) scanPasses = 2;
        }

        /// <summary>
        /// Each patch sits in its own try block, so a failure of one leaves the other in place.
        /// </summary>
        internal static void TryPatch(Harmony harmony)
        {
            try
            {
                MethodInfo onEnable = AccessTools.Method(typeof(SaveFileUISlot), "OnEnable");
                if (onEnable == null || StatsField == null || FileStringField == null)
                {
                    Plugin.Log.LogWarning("SaveFileUISlot.OnEnable / fileStatsText / fileString not found. Vanilla save slot display is disabled.");
                    return;
                }
                harmony.Patch(onEnable, postfix: new HarmonyMethod(typeof(SaveSlotDisplay), nameof(Postfix)));
                Plugin.Log.LogInfo("SaveSlotDisplay: patched SaveFileUISlot.OnEnable.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Save slot display patch failed: " + e);
            }
            try
            {
                // The panel hook only queues a refresh; if the method is not found, it is skipped
                // without a warning.
                MethodInfo enablePanel = AccessTools.Method(typeof(MenuManager), "EnableUIPanel");
                if (enablePanel != null)
                    harmony.Patch(enablePanel,
                        postfix: new HarmonyMethod(typeof(SaveSlotDisplay), nameof(PanelPostfix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MenuManager.EnableUIPanel patch failed (ignored): " + e.Message);
            }
        }

        private static void PanelPostfix() { RequestRefresh(); }

        // Uses the cached values only; no disk reads here.
        private static void Postfix(SaveFileUISlot __instance)
        {
            try
            {
                // Queued before any early return, so a slot whose file is not cached yet still
                // gets filled by the following scan.
                RequestRefresh();
                string fileName = FileStringField.GetValue(__instance) as string;
                if (string.IsNullOrEmpty(fileName)) return;

                FileEntry entry;
                // No entry, unreadable credits or a missing key (-1) leaves the slot to the scan
                // path; a stored value of 0 is still shown.
                if (!files.TryGetValue(fileName, out entry) || !entry.Valid || entry.Virtual < 0) return;

                TMP_Text statsText = StatsField.GetValue(__instance) as TMP_Text;
                if (statsText == null || string.IsNullOrEmpty(statsText.text)) return;

                Apply(statsText, entry.Virtual);
                // ByFile true lets EvaluateText skip this text until its content changes or
                // RefreshFiles finds new values.
                Track(statsText, statsText.text, entry.Virtual, byFile: true);
            }
            catch (Exception e)
            {
                LogOnce(e);
            }
        }

        /// <summary>
        /// The owner runs the Pump coroutine, so scanning continues only while the owner stays
        /// active.
        /// </summary>
        internal static void Init(MonoBehaviour owner)
        {
            try
            {
                SceneManager.sceneLoaded += (scene, mode) =>
                {
                    // Instance ids from the previous scene are dropped; overlays are children of
                    // their stats texts, so they leave with them.
                    tracked.Clear();
                    overlays.Clear();
                    if (scene.name == "MainMenu") RequestRefresh();
                };
                // Pump runs for the owner's lifetime; the RequestRefresh after it queues the first
                // two passes.
                owner.StartCoroutine(Pump());
                RequestRefresh();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Save slot scan init failed: " + e);
            }
        }

        private static IEnumerator Pump()
        {
            var watchWait = new WaitForSecondsRealtime(0.5f);
            var lateWait = new WaitForSecondsRealtime(1f);
            while (true)
            {
                if (scanPasses > 0)
                {
                    // Read before the decrement: starting from 2, the first pass waits three
                    // frames and the second waits one second.
                    bool extended = scanPasses >= 2;
                    scanPasses--;
                    if (extended)
                    {
                        yield return null;
                        yield return null;
                        yield return null;
                    }
                    else
                    {
                        yield return lateWait;
                    }
                    // Only the main menu is scanned.
                    if (SceneManager.GetActiveScene().name != "MainMenu") continue;

                    // Cleared before the refresh, so a request made while RefreshFiles runs sets
                    // it again and causes another refresh on the next pass.
                    if (filesDirty)
                    {
                        filesDirty = false;
                        // Yielding the nested enumerator runs RefreshFiles to its end before
                        // ScanTexts starts.
                        yield return RefreshFiles();
                    }
                    yield return ScanTexts();
                }
                else
                {
                    // Idle mode: every half second of real time, only the already tracked texts
                    // are checked.
                    yield return watchWait;
                    if (tracked.Count == 0) continue; // nothing on screen
                    try { Watch(); }
                    catch (Exception e) { LogOnce(e); }
                }
            }
        }

        // The three standard slots plus every other LCSaveFile<n> file.
        private static List<string> ListSlotNames()
        {
            // The three standard names are always listed; RefreshFiles checks whether each one
            // exists and drops the entries of missing ones.
            var names = new List<string> { "LCSaveFile1", "LCSaveFile2", "LCSaveFile3" };
            try
            {
                // If listing fails, only the three standard names are used.
                foreach (string file in ES3.GetFiles())
                    if (SaveFileNameRegex.IsMatch(file) && !names.Contains(file)) names.Add(file);
            }
            catch { }
            return names;
        }

        // One disk read per frame.
        private static IEnumerator RefreshFiles()
        {
            List<string> slots = ListSlotNames();
            bool changed = false;

            // Names are collected first, because removing keys while enumerating the dictionary
            // would throw.
            var gone = new List<string>();
            foreach (string name in files.Keys)
                if (!slots.Contains(name)) gone.Add(name);
            foreach (string name in gone) { files.Remove(name); changed = true; }

            foreach (string name in slots)
            {
                // Spreads the existence and timestamp check for each slot over its own frame.
                yield return null;

                bool exists = false;
                DateTime stamp = default;
                try
                {
                    exists = ES3.FileExists(name);
                    if (exists) stamp = ES3.GetTimestamp(name);
                }
                catch { exists = false; }

                if (!exists)
                {
                    if (files.Remove(name)) changed = true;
                    continue;
                }

                FileEntry existing;
                // An unchanged timestamp keeps the cached entry and skips all three loads.
                if (files.TryGetValue(name, out existing) && existing.Stamp == stamp) continue;

                // Defaults used on a failed load: credits -1 makes the entry invalid, and virt -1
                // marks the scrap as unreadable.
                int credits = -1, days = 0, virt = -1;
                yield return null;
                try { credits = ES3.Load<int>("GroupCredits", name, -1); } catch { }
                yield return null;
                try { days = ES3.Load<int>("Stats_DaysSpent", name, 0); } catch { }
                yield return null;
                // A file without this key yields the -1 default, so saves made without the mod
                // show nothing.
                try { virt = ES3.Load<int>(Plugin.SaveKey, name, -1); }
                catch { }

                files[name] = new FileEntry
                {
                    Stamp = stamp,
                    Credits = credits,
                    Days = days,
                    Virtual = virt,
                    Valid = credits >= 0,
                };
                // Any change clears ByFile on every tracked text (in the loop below), so each one
                // is matched again against the new values.
                changed = true;
            }

            // New values: tracked texts are evaluated again.
            if (changed)
                foreach (var t in tracked.Values) t.ByFile = false;
        }

        // At most three changed texts per frame.
        private static IEnumerator ScanTexts()
        {
            // Returns only active texts; a failure ends this scan pass.
            TMP_Text[] texts;
            try { texts = UnityEngine.Object.FindObjectsOfType<TMP_Text>(); }
            catch (Exception e)
            {
                LogOnce(e);
                yield break;
            }

            // Counts only evaluations that changed something, so unchanged texts do not count
            // toward the three per frame.
            int work = 0;
            for (int i = 0; i < texts.Length; i++)
            {
                try { if (EvaluateText(texts[i])) work++; }
                catch (Exception e) { LogOnce(e); }

                if (work >= 3)
                {
                    work = 0;
                    yield return null;
                }
            }
        }

        // True when anything was changed.
        private static bool EvaluateText(TMP_Text t)
        {
            // Skips overlays by their name, so an overlay is never treated as a stats block.
            if (t == null || !t.isActiveAndEnabled || t.name == OverlayName) return false;

            string text = t.text;
            if (string.IsNullOrEmpty(text)) return false;

            // known stays null for a text seen for the first time.
            int id = t.GetInstanceID();
            Tracked known;
            tracked.TryGetValue(id, out known);

            // Unchanged text already settled from its file.
            if (known != null && known.ByFile && known.LastText == text) return false;

            // A cheap search for "Days:" comes before the regex; tags are removed so that markup
            // does not block the match.
            Match m = text.IndexOf("Days:", StringComparison.Ordinal) >= 0
                ? StatsRegex.Match(TagRegex.Replace(text, ""))
                : null;
            // Group 1 is the credits with commas removed, e.g. "$1,250" gives 1250; a value too
            // large for int fails TryParse and counts as no block.
            if (m == null || !m.Success || !int.TryParse(m.Groups[1].Value.Replace(",", ""), out int credits)
                || !int.TryParse(m.Groups[2].Value, out int days))
            {
                // Not a (valid) block: hide our overlay on a block we showed.
                if (known == null) return false;
                // A tracked text that stopped being a stats block loses its overlay but stays
                // tracked with -1, so a later change is still seen.
                Hide(t);
                Track(t, text, -1, false);
                return true;
            }

            // -1 when no cached file matches or the matches disagree; the overlay is then hidden.
            int virtualScrap = TryFindVirtual(credits, days, out int found) ? found : -1;

            // Same text and value as last time: nothing to do.
            if (known != null && known.LastText == text && known.Virtual == virtualScrap)
                return false;

            // Apply builds or reuses the overlay; Hide only deactivates it.
            if (virtualScrap >= 0) Apply(t, virtualScrap);
            else Hide(t);
            Track(t, text, virtualScrap, false);
            return true;
        }

        /// <summary>
        /// Creates the entry on first use and overwrites all three values on each call.
        /// </summary>
        private static void Track(TMP_Text t, string text, int virtualScrap, bool byFile)
        {
            int id = t.GetInstanceID();
            Tracked entry;
            if (!tracked.TryGetValue(id, out entry))
            {
                entry = new Tracked { Text = t };
                tracked[id] = entry;
            }
            entry.LastText = text;
            entry.Virtual = virtualScrap;
            entry.ByFile = byFile;
        }

        // Evaluates tracked texts whose content changed and drops destroyed ones.
        private static void Watch()
        {
            // Changed texts are collected first and evaluated after the loop, so the dictionary is
            // not in use while EvaluateText runs.
            List<TMP_Text> changedTexts = null;
            List<int> destroyed = null;
            foreach (var pair in tracked)
            {
                Tracked entry = pair.Value;
                // Unity's == null is true for destroyed objects, which marks their entries for
                // removal.
                if (entry.Text == null) { (destroyed ??= new List<int>()).Add(pair.Key); continue; }
                if (!entry.Text.isActiveAndEnabled || entry.Text.text == entry.LastText) continue;
                (changedTexts ??= new List<TMP_Text>()).Add(entry.Text);
            }

            if (changedTexts != null)
                foreach (TMP_Text t in changedTexts) EvaluateText(t);

            if (destroyed != null)
            {
                // Destroyed texts are dropped from both maps, and a scan is queued so that texts
                // created in their place are found.
                foreach (int id in destroyed) { tracked.Remove(id); overlays.Remove(id); }
                RequestScan();
            }
        }

        // Matches the shown credits and days against the cached files; fails
        // when no file matches or the matches disagree on the scrap.
        private static bool TryFindVirtual(int credits, int days, out int virtualScrap)
        {
            // int.MinValue means no match yet. Example: two files at $500 and 3 days storing 120
            // and 0 give false (ambiguous); both storing 120 give 120; a single match storing -1
            // gives false.
            virtualScrap = 0;
            int found = int.MinValue;
            foreach (FileEntry entry in files.Values)
            {
                if (!entry.Valid || entry.Credits != credits
                    || entry.Days != days) continue;
                if (found == int.MinValue) found = entry.Virtual;
                else if (found != entry.Virtual) return false; // ambiguous
            }
            if (found == int.MinValue || found < 0) return false;
            virtualScrap = found;
            return true;
        }

        /// <summary>
        /// The overlay is kept and only deactivated, so Apply can show it again without creating a
        /// new one.
        /// </summary>
        private static void Hide(TMP_Text original)
        {
            TMP_Text overlay;
            if (overlays.TryGetValue(original.GetInstanceID(), out overlay)
                && overlay != null && overlay.gameObject.activeSelf)
                overlay.gameObject.SetActive(false);
        }

        /// <summary>
        /// A child of the stats text with stretched anchors and zero offsets, so it covers the same
        /// rect; Apply then moves it sideways through its offsets. Font settings are copied once,
        /// at creation.
        /// </summary>
        private static TMP_Text CreateOverlay(TMP_Text original)
        {
            var go = new GameObject(OverlayName, typeof(RectTransform));
            go.transform.SetParent(original.transform, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            // The overlay is created as TextMeshProUGUI, whatever type the original is.
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            // Same properties as the stats text, straight from it.
            t.font = original.font;
            t.fontSharedMaterial = original.fontSharedMaterial;
            t.fontSize = original.fontSize;
            t.enableAutoSizing = false;
            t.fontStyle = original.fontStyle;
            t.alignment = original.alignment;
            t.lineSpacing = original.lineSpacing;
            t.characterSpacing = original.characterSpacing;
            t.margin = original.margin;
            t.overflowMode = TextOverflowModes.Overflow;
            t.enableWordWrapping = false;
            t.richText = true;
            // White base color; the money text gets its color from the tag that Apply adds.
            t.color = Color.white;
            // Not a raycast target, so the overlay does not catch clicks on the slot.
            t.raycastTarget = false;
            return t;
        }

        // Shows the scrap beside the first stats line, shifted past it; the
        // other lines are repeated transparent so the rows line up.
        private static void Apply(TMP_Text original, int virtualScrap)
        {
            // Plain lines of the stats text; only the first line is measured, and the rest are
            // copied as invisible spacing.
            string[] lines = TagRegex.Replace(original.text, "").Replace("\r", "").Split('\n');
            string first = lines[0].Trim();
            float blockWidth;
            // Measures the first line as laid out; the fallback estimate for "$1200" at font size
            // 20 is 5 × 20 × 0.6 = 60.
            try { blockWidth = original.GetPreferredValues(first).x; }
            catch { blockWidth = first.Length * original.fontSize * 0.6f; }
            // With font size 20, pad is 8; with a line width of 60, the shift is 68.
            float pad = original.fontSize * 0.4f;
            float shift = blockWidth + pad;
            bool rightAligned = original.horizontalAlignment == HorizontalAlignmentOptions.Right;

            string moneyText = Plugin.FormatMoney(virtualScrap, false);
            // Space left in the rect after the shift; when it is zero or less, the first format is
            // kept without measuring.
            float room = original.rectTransform.rect.width - shift;
            if (room > 0f)
            {
                float width;
                try { width = original.GetPreferredValues(moneyText).x; }
                catch { width = 0f; }
                // Too wide for the remaining room: use the other format.
                if (width > room) moneyText = Plugin.FormatMoney(virtualScrap, true);
            }

            var overlayBuilder = new StringBuilder();
            overlayBuilder.Append("<nobr><color=")
                .Append(Plugin.ColorTag)
                .Append(">")
                .Append(moneyText)
                .Append("</color></nobr>");
            // The following lines are set to zero alpha: they take up their rows but stay
            // invisible, so the money text lines up with the first stats line.
            for (int i = 1; i < lines.Length; i++)
                overlayBuilder.Append("\n<alpha=#00>").Append(lines[i]);
            string overlayText = overlayBuilder.ToString();

            int key = original.GetInstanceID();
            TMP_Text overlay;
            // Creates a new overlay when none exists yet or the stored one was destroyed.
            if (!overlays.TryGetValue(key, out overlay) || overlay == null)
            {
                overlay = CreateOverlay(original);
                overlays[key] = overlay;
            }
            if (!overlay.gameObject.activeSelf) overlay.gameObject.SetActive(true);
            // The text is only written when it differs from the current text.
            if (overlay.text != overlayText) overlay.text = overlayText;

            RectTransform rect = overlay.rectTransform;
            // Shifting both offsets by the same amount moves the rect without resizing it; for
            // right-aligned text it moves left, e.g. a shift of 68 sets -68 on both.
            float h = rightAligned ? -shift : shift;
            // The 0.01 tolerance avoids rewriting offsets that are already in place.
            if (Mathf.Abs(rect.offsetMin.x - h) > 0.01f || Mathf.Abs(rect.offsetMax.x - h) > 0.01f)
            {
                rect.offsetMin = new Vector2(h, 0f);
                rect.offsetMax = new Vector2(h, 0f);
            }
        }
    }
}
