/*
 * Turns a built-in language slot of the game (the one its Localization enum calls French) into
 * Arabic, and makes every Unity and TextMeshPro text component show that Arabic right to left in
 * an OS font. Awake loads a semicolon-separated table, reads the French enum value and patches the
 * game's Translate lookups, then patches text, font and size setters, font-face loading and two
 * game getters. Translated strings go through Prep (mask inline codes, shape, restore them). Each
 * component then reorders the text: ToVisual (wrap, flip LTR runs, reverse each line) for UI.Text
 * and TextMesh, or only FlipLtr plus TMP's own right-to-left flag for TMP_Text. Per-instance
 * dictionaries keyed by GetInstanceID hold the last visual/logical pair, so repeated sets are
 * skipped and getters can hand back the logical text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using CysaLix.Core;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CysaLix.Inscryption
{
    [BepInPlugin("cysalix.inscryption", "CysaLix Inscryption", "0.12.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first in Awake because LoadTable and every patch handler log through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The static CurrentLanguage property of the game's Localization type, found by
        /// reflection; while it is null, IsFrench returns false and both translation postfixes
        /// leave results alone.
        /// </summary>
        private static PropertyInfo currentLanguage;
        /// <summary>
        /// Arabic keyed by Norm of the English column; for ordinary rows the first row wins.
        /// </summary>
        private static readonly Dictionary<string, string> ArByEnglish = new Dictionary<string, string>();
        /// <summary>
        /// Arabic keyed by row id; '=' override rows replace earlier entries, ordinary rows only
        /// fill empty slots.
        /// </summary>
        private static readonly Dictionary<string, string> ArById = new Dictionary<string, string>();
        /// <summary>
        /// English text per id, kept even for rows with no Arabic, so TranslateIdPost can show
        /// English instead of the slot's French.
        /// </summary>
        private static readonly Dictionary<string, string> EnById = new Dictionary<string, string>();
        /// <summary>
        /// Arabic from '=' rows keyed by the exact, unnormalized English; TranslatePost checks it
        /// before the normalized table.
        /// </summary>
        private static readonly Dictionary<string, string> ArExact = new Dictionary<string, string>();
        /// <summary>
        /// Maps a Prep input to its output; cleared as a whole once it passes 20000 entries.
        /// </summary>
        private static readonly Dictionary<string, string> PrepCache = new Dictionary<string, string>();
        /// <summary>
        /// Numeric value of the French enum member; stays 1 when Awake cannot parse it.
        /// </summary>
        private static int frenchValue = 1;
        private const char PH = '\uE000';
        /// <summary>
        /// Matches [..] codes that hold no newline, numbered slots such as {0}, and &lt;..&gt;
        /// tags; Prep turns each match into one placeholder char so shaping leaves it intact.
        /// </summary>
        private static readonly Regex CodeRx = new Regex(@"\[[^\]\n]*\]|\{\d+\}|<[^>\n]+>");
        /// <summary>
        /// Any &lt;..&gt; with no nested angle brackets; FlipLtr uses it to leave tags out of its
        /// runs.
        /// </summary>
        private static readonly Regex AnyTagRx = new Regex("<[^<>]+>");
        /// <summary>
        /// Group 1 is the optional slash and group 2 the letters of the tag name, which ReverseLine
        /// uses to pair opening and closing tags.
        /// </summary>
        private static readonly Regex TagRx = new Regex("<(/?)([a-zA-Z]+)[^>]*>");

        void Awake()
        {
            Log = Logger;
            string pluginsDir = Path.GetDirectoryName(Info.Location);
            // The table is read from ar.csv beside the plugin DLL before any patch is applied, so
            // lookups are ready by the time the first patch fires.
            LoadTable(Path.Combine(pluginsDir, "ar.csv"));

            Type locType = AccessTools.TypeByName("Localization");
            // Returning here skips every Harmony patch below, so without the Localization type the
            // mod only logs.
            if (locType == null) { Log.LogError("Localization type not found"); return; }
            currentLanguage = locType.GetProperty("CurrentLanguage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (currentLanguage != null)
            {
                // The boxed enum value is converted to int so IsFrench can compare it with the
                // current language numerically.
                try { frenchValue = Convert.ToInt32(Enum.Parse(currentLanguage.PropertyType, "French")); }
                catch (Exception e) { Log.LogWarning("French enum: " + e.Message); }
            }
            Log.LogInfo("CurrentLanguage property: " + (currentLanguage != null) + ", French=" + frenchValue);

            var h = new Harmony("cysalix.inscryption");
            foreach (var m in locType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                var ps = m.GetParameters();
                // Only static methods returning string whose first parameter is a string qualify;
                // every such overload named Translate or TranslateWithID gets its postfix.
                if (m.ReturnType != typeof(string) || ps.Length < 1 || ps[0].ParameterType != typeof(string)) continue;
                if (m.Name == "Translate") Post(h, m, "TranslatePost");
                else if (m.Name == "TranslateWithID") Post(h, m, "TranslateIdPost");
            }
            var languageNames = AccessTools.TypeByName("LocalizedLanguageNames");
            if (languageNames != null)
            {
                // Writes shaped Arabic into the French slot of the game's language-name and
                // button-text arrays, in place, so the language menu shows Arabic for that slot.
                SetArrayItem(languageNames, "NAMES", frenchValue, Prep("العربية"));
                SetArrayItem(languageNames, "SET_LANGUAGE_BUTTON_TEXT", frenchValue, Prep("إعادة التشغيل بالعربية"));
            }

            // Prefixes on the text setters receive the assigned value by ref and can replace it
            // before the component stores it.
            Pre(h, typeof(Text).GetProperty("text").GetSetMethod(), "UiTextPre");
            Pre(h, typeof(TextMesh).GetProperty("text").GetSetMethod(), "TextMeshPre");
            Pre(h, typeof(TMP_Text).GetProperty("text").GetSetMethod(), "TmpPre");
            foreach (var m in typeof(TMP_Text).GetMethods(BindingFlags.Instance | BindingFlags.Public))
                if (m.Name == "SetText") { var ps = m.GetParameters(); if (ps.Length >= 1 && ps[0].ParameterType == typeof(string) && (ps.Length == 1 || (ps.Length == 2 && ps[1].ParameterType == typeof(bool)))) Pre(h, m, "TmpSetTextPre"); }
            // Postfixes on the font setters run after the game assigns a font and put the Arabic
            // font back when the text is already shaped Arabic.
            Post(h, typeof(TextMesh).GetProperty("font").GetSetMethod(), "TextMeshFontPost");
            Post(h, typeof(Text).GetProperty("font").GetSetMethod(), "UiFontPost");
            // keep our best-fit shrunken size even when the game re-applies its own fontSize
            Pre(h, typeof(Text).GetProperty("fontSize").GetSetMethod(), "UiSizePre");

            // LocalizeFont.ChangeFontForLanguage reapplies the game's language font; its postfix
            // restores ours on Arabic text.
            var lf = AccessTools.TypeByName("LocalizeFont");
            var cf = lf == null ? null : AccessTools.Method(lf, "ChangeFontForLanguage");
            if (cf != null) Post(h, cf, "ChangeFontPost");
            else Log.LogWarning("LocalizeFont.ChangeFontForLanguage not found");
            // Every public static LoadFontFace overload whose first parameter is a Font and that
            // has at most two parameters is prefixed, so the Arabic dynamic font is loaded from
            // the system font file by path.
            foreach (var m in typeof(UnityEngine.TextCore.LowLevel.FontEngine).GetMethods(BindingFlags.Static | BindingFlags.Public)) {
                if (m.Name != "LoadFontFace") continue;
                var ps = m.GetParameters();
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(Font) && ps.Length <= 2)
                    Pre(h, m, ps.Length == 1 ? "LoadFacePre1" : "LoadFacePre2");
            }

            // layout-time rewrap at the node's actual width, for fits that happen after our SetText
            var pop = AccessTools.Method(typeof(Text), "OnPopulateMesh", new Type[] { typeof(VertexHelper) });
            // Prefix before UI.Text builds its mesh, where the node's final width is known.
            if (pop != null) Pre(h, pop, "UiPopulatePre");
            else Log.LogWarning("Text.OnPopulateMesh not found");

            // SequentialText reads text back from its TMP textMesh field; SeqGetPost swaps our
            // flipped string for the logical one.
            var seq = AccessTools.TypeByName("DiskCardGame.SequentialText");
            if (seq != null)
            {
                seqTextMesh = AccessTools.Field(seq, "textMesh");
                var getText = AccessTools.Method(seq, "GetText");
                // Both the field and the method must exist; seqTextMesh is still set when only the
                // method lookup fails.
                if (getText != null && seqTextMesh != null) Post(h, getText, "SeqGetPost");
                else Log.LogWarning("SequentialText.GetText not found");
            }
            // PixelText gets the same treatment through its mainText UI.Text and Text property
            // getter.
            var px = AccessTools.TypeByName("GBC.PixelText");
            if (px != null)
            {
                pixelMainText = AccessTools.Field(px, "mainText");
                var pxGet = AccessTools.PropertyGetter(px, "Text");
                if (pxGet != null && pixelMainText != null) Post(h, pxGet, "PixelTextGetPost");
                else Log.LogWarning("GBC.PixelText.Text not found");
            }
            Log.LogInfo("CysaLix ready: " + ArById.Count + " Arabic rows");
        }

        /// <summary>
        /// The handler is looked up by name among Plugin's static non-public methods; Harmony binds
        /// its parameters such as __instance, __result, __args and __0 by name.
        /// </summary>
        private static void Post(Harmony h, MethodInfo m, string fn)
        {
            h.Patch(m, postfix: new HarmonyMethod(typeof(Plugin).GetMethod(fn, BindingFlags.Static | BindingFlags.NonPublic)));
            Log.LogInfo("patched " + m.DeclaringType.Name + "." + m.Name);
        }

        private static void Pre(Harmony h, MethodInfo m, string fn)
        {
            h.Patch(m, prefix: new HarmonyMethod(typeof(Plugin).GetMethod(fn, BindingFlags.Static | BindingFlags.NonPublic)));
            Log.LogInfo("patched (prefix) " + m.DeclaringType.Name + "." + m.Name);
        }

        /// <summary>
        /// Writes one element of a static string[] field; if the field is absent, is not a string
        /// array, or i is past its end, it only logs.
        /// </summary>
        private static void SetArrayItem(Type t, string field, int i, string value)
        {
            var f = t.GetField(field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var arr = f == null ? null : f.GetValue(null) as string[];
            if (arr == null || i >= arr.Length) { Log.LogWarning(field + " not found"); return; }
            Log.LogInfo(field + "[" + i + "] " + arr[i] + " -> Arabic");
            arr[i] = value;
        }

        /// <summary>
        /// Rows are split on the exact "\r\r\n" sequence and row 0 is skipped as a header. Fields
        /// are split on every ';' with no quoting, and only the first three (id, English, Arabic)
        /// are used.
        /// </summary>
        private static void LoadTable(string path)
        {
            if (!File.Exists(path)) { Log.LogError("missing " + path); return; }
            string text = File.ReadAllText(path, Encoding.UTF8);
            var rows = text.Split(new[] { "\r\r\n" }, StringSplitOptions.None);
            for (int i = 1; i < rows.Length; i++) {
                var f = rows[i].Split(';');
                if (f.Length < 3) continue;
                string key = f[0], en = f[1], ar = f[2];
                // Kept before the empty-Arabic check, so rows with no translation still give
                // TranslateIdPost an English text.
                if (key.Length > 0 && !EnById.ContainsKey(key)) EnById[key] = en;
                if (ar.Length == 0) continue;
                // A leading '=' marks an override row: with id "A", English "Play" and Arabic
                // "=X", X replaces ArById["A"] and is stored as ArExact["Play"], and the row never
                // reaches the normalized table.
                if (ar[0] == '=') {
                    ar = ar.Substring(1);
                    if (key.Length > 0) ArById[key] = ar;
                    if (en.Length > 0) ArExact[en] = ar;
                    continue;
                }
                // Ordinary rows never overwrite: the first row for an id or a normalized English
                // key wins.
                if (key.Length > 0 && !ArById.ContainsKey(key)) ArById[key] = ar;
                string nk = Norm(en);
                if (nk.Length > 0 && !ArByEnglish.ContainsKey(nk)) ArByEnglish[nk] = ar;
            }
        }

        /// <summary>
        /// Removes "&lt;br&gt;", spaces, CR, LF and double quotes and lowercases invariantly, so
        /// "Hello &lt;br&gt;World" and "hello world" both give "helloworld"; null gives "", which
        /// LoadTable does not store.
        /// </summary>
        private static string Norm(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s.Replace("<br>", ""))
                if (c != ' ' && c != '\n' && c != '\r' && c != '"') sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Reads the property on every call; any exception counts as not French.
        /// </summary>
        private static bool IsFrench()
        {
            if (currentLanguage == null) return false;
            try { return Convert.ToInt32(currentLanguage.GetValue(null, null)) == frenchValue; }
            catch { return false; }
        }

        // inline codes [declare] {0} <icon> survive as PUA placeholder; rest is shaped
        internal static string Prep(string s)
        {
            // Text with no Arabic is returned as it stands and is not cached.
            if (string.IsNullOrEmpty(s) || !ArabicShaper.HasArabic(s)) return s;
            string res;
            if (PrepCache.TryGetValue(s, out res)) return res;
            var codes = new List<string>();
            // "<br>" becomes a newline first, so ToVisual sees it as a line break. Each code match
            // becomes one char U+E000+index: "X {0} [declare] Y" keeps codes ["{0}", "[declare]"]
            // as U+E000 and U+E001.
            string masked = CodeRx.Replace(s.Replace("<br>", "\n"), m => {
                string c = m.Value;
                // The text between "[leshy:" (7 chars) and the closing bracket goes through Prep
                // itself; the length check leaves at least one char inside. These nested calls
                // also fill the cache.
                if (c.StartsWith("[leshy:") && c.Length > 8)
                    c = "[leshy:" + Prep(c.Substring(7, c.Length - 8)) + "]";
                codes.Add(c);
                return ((char)(PH + codes.Count - 1)).ToString();
            });
            string shaped = ArabicShaper.Shape(masked);
            var sb = new StringBuilder();
            foreach (char ch in shaped) {
                // A char below U+E000 gives a negative index and one past the last code gives too
                // large an index; both are copied as they are, so only real placeholders are
                // restored.
                int idx = ch - PH;
                if (idx >= 0 && idx < codes.Count) sb.Append(codes[idx]);
                else sb.Append(ch);
            }
            string result = sb.ToString();
            // Clearing everything at once keeps the cache from growing without limit.
            if (PrepCache.Count > 20000) PrepCache.Clear();
            PrepCache[s] = result;
            return result;
        }

        // strong LTR = Latin letters, digits and Eastern Arabic digits; other Arabic and PUA glyphs are RTL.
        private static bool IsLtr(char c)
        {
            // In ASCII only letters and digits are strong LTR; space and punctuation fall to
            // neutral in FlipLtr.
            if (c < 128) return char.IsLetterOrDigit(c);
            if ((c >= 0x0660 && c <= 0x0669) || (c >= 0x06F0 && c <= 0x06F9)) return true; // Eastern Arabic digits keep their own number direction
            // Arabic chars and the whole private-use range U+E000–U+F8FF count as RTL.
            if (ArabicShaper.IsArabicAny(c) || (c >= 0xE000 && c <= 0xF8FF)) return false;
            // Other scripts, such as accented Latin, are LTR when they are letters or digits.
            return char.IsLetterOrDigit(c);
        }

        // reverses each run of LTR text in place (tags are skipped), so it still reads left to right
        // once the whole line is reversed.
        private static string FlipLtr(string s)
        {
            // Works on a char array and a list of the positions that lie outside tags, so tags are
            // neither classified nor moved.
            if (string.IsNullOrEmpty(s)) return s;
            var chars = s.ToCharArray();
            var vis = new List<int>();            // visible (non-tag) logical indices
            int pos = 0;
            foreach (Match tm in AnyTagRx.Matches(s))
            {
                for (int i = pos; i < tm.Index; i++) vis.Add(i);
                pos = tm.Index + tm.Length;
            }
            for (int i = pos; i < s.Length; i++) vis.Add(i);

            int n = vis.Count;
            // Y is neutral (as are the Arabic decimal and thousands separators), L strong LTR, A
            // Arabic and B a line break.
            const int Y = 0, L = 1, A = 2, B = 3;
            var type = new int[n];
            for (int k = 0; k < n; k++)
            {
                char c = chars[vis[k]];
                type[k] = (c == '\n') ? B : (IsLtr(c) ? L : (ArabicShaper.IsArabicAny(c) && c != 0x066B && c != 0x066C ? A : Y));
            }
            // Y (space/separator): joins the LTR run when the nearest strong neighbors on both sides are LTR
            var inLtrRun = new bool[n];
            // A neutral joins an LTR run only when the nearest non-neutral on each side is L;
            // Arabic, a newline or the string's edge stops it. In "abc 12" the space sits between
            // c and 1, so the whole span becomes one run.
            for (int k = 0; k < n; k++)
            {
                if (type[k] == L) inLtrRun[k] = true;
                else if (type[k] == Y)
                {
                    int pr = k - 1; while (pr >= 0 && type[pr] == Y) pr--;
                    int nx = k + 1; while (nx < n && type[nx] == Y) nx++;
                    inLtrRun[k] = pr >= 0 && nx < n && type[pr] == L && type[nx] == L;
                }
            }
            // Each maximal run is reversed through the position list: "abc 12" becomes "21 cba",
            // which ReverseLine later turns back into "abc 12". A run broken only by a tag is
            // still one run.
            int j = 0; bool any = false;
            while (j < n)
            {
                if (!inLtrRun[j]) { j++; continue; }
                int e = j; while (e + 1 < n && inLtrRun[e + 1]) e++;
                int a = j, b = e;
                while (a < b) { var t = chars[vis[a]]; chars[vis[a]] = chars[vis[b]]; chars[vis[b]] = t; any = true; a++; b--; }
                j = e + 1;
            }
            // Returns the same string instance when nothing was swapped, for example when every
            // LTR run is one char long.
            return any ? new string(chars) : s;
        }

        // reverses a single display line, keeping markup tags whole and swapping matched opening and
        // closing tags (by tag name) so they stay valid.
        private static string ReverseLine(string line)
        {
            // Tokens are single chars and whole tags, so reversing the token list never splits a
            // tag.
            var toks = new List<string>();
            var isTag = new List<bool>();
            int i = 0;
            foreach (Match m in TagRx.Matches(line))
            {
                for (int k = i; k < m.Index; k++) { toks.Add(line[k].ToString()); isTag.Add(false); }
                toks.Add(m.Value); isTag.Add(true);
                i = m.Index + m.Length;
            }
            for (int k = i; k < line.Length; k++) { toks.Add(line[k].ToString()); isTag.Add(false); }

            var arr = new string[toks.Count];
            var stack = new List<int>();
            // Opening tags are stacked. A closing tag pairs with the latest open tag of the same
            // name (case-insensitive): the closing slot takes the opening text and the opening
            // slot gets "</name>". Unpaired tags keep their text and only move.
            for (int j = 0; j < toks.Count; j++)
            {
                arr[j] = toks[j];
                if (!isTag[j]) continue;
                Match m = TagRx.Match(toks[j]);
                if (m.Groups[1].Value == "") { stack.Add(j); continue; }
                for (int s = stack.Count - 1; s >= 0; s--)
                {
                    int o = stack[s];
                    if (string.Equals(TagRx.Match(toks[o]).Groups[2].Value, m.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                    {
                        arr[j] = toks[o];
                        // The rebuilt closing tag uses the name as spelled in the closing tag and
                        // drops any attributes.
                        arr[o] = "</" + m.Groups[2].Value + ">";
                        stack.RemoveAt(s);
                        break;
                    }
                }
            }
            var sb = new StringBuilder(line.Length);
            // Emitting the tokens backwards gives the display order: "<b>ab</b>c" → [</b>, a, b,
            // <b>, c] → "c<b>ba</b>".
            for (int j = arr.Length - 1; j >= 0; j--) sb.Append(arr[j]);
            return sb.ToString();
        }

        /// <summary>
        /// Lines split on '\n' are wrapped in logical order before reversal, so the width is
        /// measured on real words; TextMesh passes null and gets no wrapping. Rows are joined back
        /// with '\n'.
        /// </summary>
        private static string ToVisual(string logical, Text t)
        {
            var lines = new List<string>();
            foreach (string raw in logical.Split('\n'))
            {
                if (t != null) foreach (string l in Wrap(t, raw)) lines.Add(ReverseLine(FlipLtr(l)));
                else lines.Add(ReverseLine(FlipLtr(raw)));
            }
            return string.Join("\n", lines.ToArray());
        }

        // splits a logical line at the node's width when we do the wrapping ourselves
        private static IEnumerable<string> Wrap(Text t, string line)
        {
            // Only instances that UseArFont registered in wantsWrap are wrapped here; empty lines
            // pass through.
            if (!wantsWrap.Contains(t.GetInstanceID()) || line.Length == 0) { yield return line; yield break; }
            Vector2 size = t.rectTransform.rect.size;
            // A width of 1 or less usually means layout has not run yet; the line stays whole and
            // UiPopulatePre wraps it later once the width changes.
            if (size.x <= 1f) { yield return line; yield break; }
            var gen = new TextGenerator();
            // The node's width with a very tall height so no row is dropped for room; wrap is
            // forced and best fit turned off because UseArFont set the component itself to
            // Overflow.
            var settings = t.GetGenerationSettings(new Vector2(size.x, 100000f));
            settings.horizontalOverflow = HorizontalWrapMode.Wrap;
            settings.resizeTextForBestFit = false;
            gen.Populate(line, settings);
            IList<UILineInfo> rows = gen.lines;
            if (rows == null || rows.Count <= 1) { yield return line; yield break; }
            // Each row runs from its start index to the next row's start, clamped into the string
            // and trimmed of spaces: a 30-char line with rows at 0 and 18 yields [0,18) and
            // [18,30).
            for (int i = 0; i < rows.Count; i++)
            {
                int start = Mathf.Clamp(rows[i].startCharIdx, 0, line.Length);
                int end = i + 1 < rows.Count ? Mathf.Clamp(rows[i + 1].startCharIdx, start, line.Length) : line.Length;
                yield return line.Substring(start, end - start).Trim(' ');
            }
        }

        // ---------------------------------------------------------------- game translation

        private static void TranslatePost(object[] __args, ref string __result)
        {
            if (!IsFrench()) return;
            string key = __args[0] as string;
            // A key that already holds shaped forms is returned as it is, so text fed back into
            // Translate is not looked up again.
            if (key == null || ArabicShaper.HasPresentationForms(key)) { if (key != null) __result = key; return; }
            string ar;
            // The exact-match table goes first; the key "continue" then skips the normalized
            // lookup and keeps the game's result.
            if (ArExact.TryGetValue(key, out ar)) { __result = Prep(ar); return; }
            if (key == "continue") return;
            if (ArByEnglish.TryGetValue(Norm(key), out ar)) { __result = Prep(ar); return; }
            // With no match, the English key replaces the slot's French result, with <br> turned
            // into newlines.
            __result = key.Replace("<br>", "\n");
        }

        private static void TranslateIdPost(object[] __args, ref string __result)
        {
            if (!IsFrench()) return;
            string key = __args[0] as string;
            if (key == null) return;
            string ar;
            // The id table goes first, then the table's English; ids found in neither keep the
            // game's result.
            if (ArById.TryGetValue(key, out ar)) { __result = Prep(ar); return; }
            string en;
            if (EnById.TryGetValue(key, out en)) __result = en.Replace("<br>", "\n");
        }

        private static string arFontFile = null;
        private static FieldInfo seqTextMesh;
        /// <summary>
        /// Searches the system Fonts folder once for the first of three files; "" records that none
        /// was found, so the search is not repeated and the LoadFontFace prefixes let the engine's
        /// own call run.
        /// </summary>
        private static string ArFontFile()
        {
            if (arFontFile == null)
            {
                string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                foreach (var f in new[] { "tahoma.ttf", "arial.ttf", "segoeui.ttf" })
                {
                    string p = Path.Combine(fonts, f);
                    if (File.Exists(p)) { arFontFile = p; break; }
                }
                Log.LogInfo("Arabic font file: " + (arFontFile ?? "none"));
                if (arFontFile == null) arFontFile = "";
            }
            return arFontFile;
        }
        // For our Arabic font, load the face from the system font file; any other font proceeds untouched.
        private static bool LoadFacePre1(Font font, ref UnityEngine.TextCore.LowLevel.FontEngineError __result)
        {
            // Only the Arabic OS font is redirected; returning false skips the engine's call and
            // its result is taken from the path-based load.
            if (font == null || font != arFont || ArFontFile().Length == 0) return true;
            __result = UnityEngine.TextCore.LowLevel.FontEngine.LoadFontFace(arFontFile);
            return false;
        }

        private static bool LoadFacePre2(Font font, int pointSize, ref UnityEngine.TextCore.LowLevel.FontEngineError __result)
        {
            if (font == null || font != arFont || ArFontFile().Length == 0) return true;
            __result = UnityEngine.TextCore.LowLevel.FontEngine.LoadFontFace(arFontFile, pointSize);
            return false;
        }

        /// <summary>
        /// The backing m_Text field lets handlers read and write the stored string without going
        /// through the patched text setter.
        /// </summary>
        private static FieldInfo uiTextField = AccessTools.Field(typeof(Text), "m_Text");
        /// <summary>
        /// Per TMP instance: Key is the flipped string we set, Value the logical text it came from.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<string, string>> lastTmp = new Dictionary<int, KeyValuePair<string, string>>();
        private static readonly HashSet<int> tmpLogged = new HashSet<int>();
        /// <summary>
        /// Used only when the source font's line height is unknown: size 40 gives 26.
        /// </summary>
        const float ArSizeScale = 0.65f; // fallback for Arabic text when the height can't be read
        /// <summary>
        /// Subtitle scale under the footage controller: 20 gives 32.
        /// </summary>
        const float SubsScale = 1.6f;
        private static Font arFont;
        private static TMP_FontAsset arTmp;
        /// <summary>
        /// Set after a failed font asset creation, so it is not tried again.
        /// </summary>
        private static bool tmpFailed;
        /// <summary>
        /// Holds typeof(Plugin) as a marker when FootageController cannot be found, so the lookup
        /// runs only once.
        /// </summary>
        private static Type footageType;
        private static Font ArFont()
        {
            if (arFont == null)
            {
                // Created once at size 32 from the first available OS font name in the list.
                arFont = Font.CreateDynamicFontFromOSFont(new[] { "Tahoma", "Arial", "Segoe UI" }, 32);
                Log.LogInfo("Arabic OS font: " + (arFont != null ? arFont.name : "null"));
            }
            return arFont;
        }

        /// <summary>
        /// wantsWrap holds UI.Text ids whose wrapping ToVisual does; arSize holds the Arabic size
        /// chosen and origSize the size before it.
        /// </summary>
        private static readonly HashSet<int> wantsWrap = new HashSet<int>();
        private static readonly Dictionary<int, int> arSize = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> origSize = new Dictionary<int, int>();

        // a font swap on a UI.Text that already holds shaped Arabic gets our font back
        private static void UiFontPost(Text __instance, Font value)
        {
            // Reads m_Text directly; switches back only when the stored text counts as shaped
            // Arabic.
            if (value == null || value == arFont) return;
            string cur = uiTextField.GetValue(__instance) as string;
            if (cur != null && ArabicShaper.HasPresentationForms(cur)) UseArFont(__instance);
        }

        /// <summary>
        /// Swaps the value only when the game sets exactly the pre-Arabic size: with orig 30 and ar
        /// 19, setting 30 becomes 19 while setting 24 stays 24.
        /// </summary>
        private static void UiSizePre(Text __instance, ref int value)
        {
            if (arFont == null || __instance.font != arFont) return;
            int id = __instance.GetInstanceID();
            int ar, orig;
            if (arSize.TryGetValue(id, out ar) && origSize.TryGetValue(id, out orig) && value == orig && value != ar)
                value = ar;
        }

        private static readonly HashSet<int> rawLogged = new HashSet<int>();
        private static readonly Dictionary<int, float> wrapWidth = new Dictionary<int, float>();
        private static readonly HashSet<int> drawLogged = new HashSet<int>();

        // hand back the logical text when the caller reads the shaped value we set
        private static FieldInfo pixelMainText;
        /// <summary>
        /// When the getter would return the visual string we set on mainText, the logical text is
        /// returned instead, so game code that reads or appends to the text sees logical order.
        /// </summary>
        private static void PixelTextGetPost(object __instance, ref string __result)
        {
            var mainText = pixelMainText.GetValue(__instance) as Text;
            KeyValuePair<string, string> pv;
            if (mainText != null && __result != null && lastSet.TryGetValue(mainText.GetInstanceID(), out pv) && pv.Key == __result)
                __result = pv.Value;
        }

        // LocalizeFont re-installs the game's own language font; re-apply ours only when the current
        // text is already Arabic; Latin text untouched
        private static void ChangeFontPost(Component __instance)
        {
            // Only components carrying a UI.Text are handled, and only when the font is not
            // already ours.
            var ui = __instance.GetComponent<Text>();
            if (ui == null || ui.font == arFont) return;
            string cur = ui.text;
            if (cur != null && ArabicShaper.HasPresentationForms(cur)) UseArFont(ui);
        }

        private static void TextMeshPre(TextMesh __instance, ref string value)
        {
            // Raw Arabic is shaped first; after that only shaped text is converted.
            RawArabic(__instance, ref value);
            if (value == null || !ArabicShaper.HasPresentationForms(value)) return;
            int id = __instance.GetInstanceID();
            KeyValuePair<string, string> last;
            // Re-setting our own visual output returns early, so it is not reversed a second time.
            if (lastSet.TryGetValue(id, out last) && last.Key == value) return;  // identical re-set
            SetTextMeshFont(__instance);
            string logical = value;
            value = ToVisual(logical, null);
            lastSet[id] = new KeyValuePair<string, string>(value, logical);
        }

        private static void SetTextMeshFont(TextMesh tm)
        {
            // ArFont() creates the font on first use; the renderer's material is swapped too
            // because TextMesh draws through it.
            if (tm.font == ArFont()) return;
            tm.font = arFont;
            var mr = tm.GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterial = arFont.material;
        }

        private static void TextMeshFontPost(TextMesh __instance, Font value)
        {
            if (value == null || value == arFont) return;
            string cur = __instance.text;
            if (cur != null && ArabicShaper.HasPresentationForms(cur)) SetTextMeshFont(__instance);
        }

        private static void SeqGetPost(object __instance, ref string __result)
        {
            // Same logical-text hand-back as PixelTextGetPost, keyed by the TMP component in the
            // textMesh field.
            var tmp = seqTextMesh.GetValue(__instance) as TMP_Text;
            KeyValuePair<string, string> sv;
            if (tmp != null && __result != null && lastTmp.TryGetValue(tmp.GetInstanceID(), out sv) && sv.Key == __result)
                __result = sv.Value;
        }

        /// <summary>
        /// Per UI.Text or TextMesh instance: Key is the visual string we stored, Value its logical
        /// text; used to spot our own output and to rewrap it.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<string, string>> lastSet = new Dictionary<int, KeyValuePair<string, string>>();

        // Force the Arabic font on a UI.Text (capturing the true pre-Arabic size first) and size it down
        // to match the line height of the font it replaces.
        private static void UseArFont(Text t)
        {
            if (t.font == ArFont()) return;
            var sourceFont = t.font;
            int id = t.GetInstanceID(), size = t.fontSize;
            // If the current size equals the Arabic size we set before, the stored pre-Arabic size
            // is used again: orig 30 shrunk to 19, with the font later swapped back and the size
            // still 19, starts from 30 again rather than shrinking twice.
            int ar; if (arSize.TryGetValue(id, out ar) && ar == size && origSize.TryGetValue(id, out int orig)) size = orig;
            origSize[id] = size;
            // Best fit is turned off and its max size caps the starting size.
            if (t.resizeTextForBestFit) { size = Mathf.Min(size, t.resizeTextMaxSize); t.resizeTextForBestFit = false; }
            // line height of the source font at this fontSize -> size the Arabic so it sits at that height
            float ltrLineHt = 0f;
            // For a dynamic font the line height is scaled from its native size to the target
            // size: native 32, lineHeight 40 and size 24 give 30, so sz = round(30 / 1.2) = 25.
            // Fixed fonts use lineHeight as it is.
            if (sourceFont != null && sourceFont.lineHeight > 0)
                ltrLineHt = sourceFont.dynamic && sourceFont.fontSize > 0
                    ? ((float)sourceFont.lineHeight * size) / sourceFont.fontSize
                    : sourceFont.lineHeight;
            int sz = ltrLineHt > 0
                ? Mathf.RoundToInt(ltrLineHt / 1.2f)
                : Mathf.RoundToInt(size * ArSizeScale);
            // The result stays between 1 and the starting size, so the text never grows.
            sz = Mathf.Clamp(sz, 1, Mathf.Max(1, size));
            Log.LogInfo("UI.Text -> Arabic: " + NodePath(t.transform)
                + " font=" + (sourceFont != null ? sourceFont.name + (sourceFont.dynamic ? " dyn" : " fixed") + " native=" + sourceFont.fontSize + " line=" + sourceFont.lineHeight : "null")
                + " size=" + size + " -> " + sz + " rect=" + t.rectTransform.rect.size
                + " scale=" + t.transform.lossyScale.y.ToString("0.###")
                + " h=" + t.horizontalOverflow + " v=" + t.verticalOverflow + " align=" + t.alignment);
            t.font = arFont;
            // This goes through UiSizePre, which only swaps the exact pre-Arabic size recorded in
            // origSize.
            t.fontSize = sz;
            arSize[id] = sz;
            // Vertical overflow lets rows extend past the rect.
            if (t.verticalOverflow != VerticalWrapMode.Overflow) t.verticalOverflow = VerticalWrapMode.Overflow;
            if (t.horizontalOverflow == HorizontalWrapMode.Wrap)
            {
                // Unity would wrap the already reversed text; wrap ourselves at the node's actual layout width instead
                wantsWrap.Add(t.GetInstanceID());
                // Overflow stops Unity wrapping the reversed string, and registering the id lets
                // Wrap split lines at the rect width.
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
            }
        }

        /// <summary>
        /// The node name with up to three ancestor names, for log lines only.
        /// </summary>
        private static string NodePath(Transform t)
        {
            string p = t.name;
            for (int i = 0; i < 3 && t.parent != null; i++) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }

        // text assigned directly (bypassing Translate) with unshaped Arabic joins the shaper path
        private static void RawArabic(Component c, ref string value)
        {
            // Only text with Arabic but no shaped forms is shaped here, so it is shaped once; the
            // log line appears once per component.
            if (value == null || value.Length == 0 || ArabicShaper.HasPresentationForms(value) || !ArabicShaper.HasArabic(value)) return;
            value = Prep(value);
            if (rawLogged.Add(c.GetInstanceID())) Log.LogInfo("raw Arabic shaped: " + NodePath(c.transform) + " (" + c.GetType().Name + ")");
        }

        private static void UiTextPre(Text __instance, ref string value)
        {
            RawArabic(__instance, ref value);
            if (value == null || !ArabicShaper.HasPresentationForms(value)) return;
            int id = __instance.GetInstanceID();
            KeyValuePair<string, string> last;
            if (lastSet.TryGetValue(id, out last) && last.Key == value) return;  // identical re-set
            // Must run before ToVisual, since UseArFont registers the id in wantsWrap and Wrap
            // depends on it.
            UseArFont(__instance);  // early, so wantsWrap is armed before the first PopulateMesh
            string logical = value;
            value = ToVisual(logical, __instance);
            lastSet[id] = new KeyValuePair<string, string>(value, logical);
            // The width used is stored so UiPopulatePre rewraps only when it changes by 0.5 or
            // more.
            wrapWidth[id] = __instance.rectTransform.rect.width;
        }

        private static void UiPopulatePre(Text __instance)
        {
            int id = __instance.GetInstanceID();
            KeyValuePair<string, string> last;
            // Only texts this code converted are handled, and only while m_Text still holds our
            // visual string; any other text set since is left alone.
            if (!lastSet.TryGetValue(id, out last)) return;
            if (drawLogged.Add(id))
                Log.LogInfo("draw Arabic: " + NodePath(__instance.transform) + " font=" + (__instance.font != null ? __instance.font.name : "null") + " size=" + __instance.fontSize);
            string cur = uiTextField.GetValue(__instance) as string;
            if (cur != last.Key) return;
            float width = __instance.rectTransform.rect.width;
            float prev;
            // Same width within 0.5 means the current wrap still fits: a node first set at width 0
            // and later laid out at 300 is rewrapped once.
            if (wrapWidth.TryGetValue(id, out prev) && Mathf.Abs(prev - width) < 0.5f) return;
            wrapWidth[id] = width;
            string visual = ToVisual(last.Value, __instance);
            if (visual == cur) return;
            // Written through m_Text and lastSet updated, so the text setter prefix does not run
            // again and the next call compares against the new string.
            uiTextField.SetValue(__instance, visual);
            lastSet[id] = new KeyValuePair<string, string>(visual, last.Value);
        }

        /// <summary>
        /// Called once per TMP instance through tmpLogged, so the subtitle scaling below is never
        /// applied twice to the same node.
        /// </summary>
        private static void TmpFirstArabic(TMP_Text t)
        {
            var canvas = t.canvas;
            var cam = canvas != null ? canvas.worldCamera : null;
            var rt = cam != null ? cam.targetTexture : null;
            Log.LogInfo("TMP Arabic: " + NodePath(t.transform) + " font=" + (t.font != null ? t.font.name : "null")
                + " size=" + t.fontSize + " auto=" + t.enableAutoSizing + " wrap=" + t.enableWordWrapping
                + " rect=" + t.rectTransform.rect.size + " scale=" + t.transform.lossyScale.y.ToString("0.###")
                + " canvas=" + (canvas != null ? canvas.renderMode + " sf=" + canvas.scaleFactor.ToString("0.##") : "none")
                + " rt=" + (rt != null ? rt.width + "x" + rt.height : "none") + " screen=" + Screen.width + "x" + Screen.height);
            // text under the footage controller gets larger, bold, wrapped subtitles
            if (footageType == null) footageType = AccessTools.TypeByName("DiskCardGame.FootageController")
                                                  ?? typeof(Plugin);
            if (footageType != typeof(Plugin) && t.GetComponentInParent(footageType) != null)
            {
                t.fontSize = Mathf.Round(t.fontSize * SubsScale);
                // The auto-size cap is raised so it does not pull the larger subtitle size back
                // down.
                if (t.enableAutoSizing) t.fontSizeMax = Mathf.Max(t.fontSizeMax, t.fontSize);
                t.fontStyle |= FontStyles.Bold;
                t.enableWordWrapping = true;
                Log.LogInfo("video subtitles: size -> " + t.fontSize + ", bold");
            }
        }

        private static void TmpSetTextPre(TMP_Text __instance, ref string __0) { TmpPre(__instance, ref __0); }

        /// <summary>
        /// TMP only gets its LTR runs flipped; setting isRightToLeftText lets TMP reverse the rest.
        /// The flag is cleared on non-Arabic text so a reused node shows Latin normally.
        /// </summary>
        private static void TmpPre(TMP_Text __instance, ref string value)
        {
            RawArabic(__instance, ref value);  // raw-assigned text joins here
            bool arabic = value != null && ArabicShaper.HasPresentationForms(value);
            if (__instance.isRightToLeftText != arabic) __instance.isRightToLeftText = arabic;
            if (arabic)
            {
                int id = __instance.GetInstanceID();
                KeyValuePair<string, string> last;
                // Re-setting our own flipped string is not flipped again.
                if (!lastTmp.TryGetValue(id, out last) || last.Key != value)
                {
                    string logical = value;
                    value = FlipLtr(logical);
                    lastTmp[id] = new KeyValuePair<string, string>(value, logical);
                }
                // Zero spacing keeps joined letters touching.
                if (__instance.characterSpacing != 0f) __instance.characterSpacing = 0f;
                if (tmpLogged.Add(id)) TmpFirstArabic(__instance);
                // Nodes that neither wrap nor auto-size get auto-sizing between full and half
                // size: 36 allows 18–36, so longer Arabic shrinks to fit.
                if (!__instance.enableWordWrapping && !__instance.enableAutoSizing)   // fixed-height node
                    { float s = __instance.fontSize; __instance.fontSizeMax = s; __instance.fontSizeMin = s * 0.5f; __instance.enableAutoSizing = true; }
            }
            if (!arabic || tmpFailed) return;
            var cur = __instance.font;
            if (cur == null) return;
            // The TMP font asset is built once from the OS font; a failure sets tmpFailed and ends
            // all further attempts.
            if (arTmp == null)
            {
                try { arTmp = TMP_FontAsset.CreateFontAsset(ArFont()); }
                catch (Exception e) { Log.LogError("TMP font: " + e); }

                if (arTmp == null) { tmpFailed = true; Log.LogError("TMP Arabic font could not be created"); return; }
                Log.LogInfo("TMP Arabic font created");
            }
            // The Arabic asset is added once as a fallback of the node's current font asset, so
            // glyphs that font lacks come from it without replacing the game's font.
            if (cur == arTmp) return;
            if (cur.fallbackFontAssetTable == null) cur.fallbackFontAssetTable = new List<TMP_FontAsset>();
            if (!cur.fallbackFontAssetTable.Contains(arTmp))
            {
                cur.fallbackFontAssetTable.Add(arTmp);
                Log.LogInfo("Arabic fallback added to " + cur.name);
            }
        }
    }
}
