/*
 * Converts Arabic text for display. Shape picks each base letter's presentation form from whether
 * its neighbours join, fuses the LamAlef ligatures, drops combining marks, leaves rich-text tags
 * untouched, and swaps paired brackets whose context resolves to Dir.R. VisualOrder works
 * separately: it classifies characters with Classify, keeps digits together with their separators,
 * resolves neutrals from their nearest strong neighbours, and returns a right-to-left display
 * permutation in which left-to-right runs keep their order. Both rely on the static constructor
 * filling Forms before first use.
 */
namespace CysaLix.Core
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static class ArabicShaper
    {
        // presentation forms: standalone, final, initial, medial
        static readonly Dictionary<char, ushort[]> Forms = new Dictionary<char, ushort[]>();
        /// <summary>
        /// Maps the second letter of a ligature to its standalone form. Shape adds 1 to get the
        /// form used after a joining letter, so 0xFEFB becomes 0xFEFC.
        /// </summary>
        static readonly Dictionary<char, ushort> LamAlef = new Dictionary<char, ushort>
        {
            {'آ',0xFEF5},{'أ',0xFEF7},{'إ',0xFEF9},{'ا',0xFEFB}
        };
        static ArabicShaper()
        {
            // Each row is a base code point followed by its four forms, in the order given for
            // Forms; 0 marks a missing form.
            ushort[,] t = {
                {0x0621,0xFE80,0,0,0},{0x0622,0xFE81,0xFE82,0,0},{0x0623,0xFE83,0xFE84,0,0},
                {0x0624,0xFE85,0xFE86,0,0},{0x0625,0xFE87,0xFE88,0,0},{0x0626,0xFE89,0xFE8A,0xFE8B,0xFE8C},
                {0x0627,0xFE8D,0xFE8E,0,0},{0x0628,0xFE8F,0xFE90,0xFE91,0xFE92},{0x0629,0xFE93,0xFE94,0,0},
                {0x062A,0xFE95,0xFE96,0xFE97,0xFE98},{0x062B,0xFE99,0xFE9A,0xFE9B,0xFE9C},
                {0x062C,0xFE9D,0xFE9E,0xFE9F,0xFEA0},{0x062D,0xFEA1,0xFEA2,0xFEA3,0xFEA4},
                {0x062E,0xFEA5,0xFEA6,0xFEA7,0xFEA8},{0x062F,0xFEA9,0xFEAA,0,0},{0x0630,0xFEAB,0xFEAC,0,0},
                {0x0631,0xFEAD,0xFEAE,0,0},{0x0632,0xFEAF,0xFEB0,0,0},{0x0633,0xFEB1,0xFEB2,0xFEB3,0xFEB4},
                {0x0634,0xFEB5,0xFEB6,0xFEB7,0xFEB8},{0x0635,0xFEB9,0xFEBA,0xFEBB,0xFEBC},
                {0x0636,0xFEBD,0xFEBE,0xFEBF,0xFEC0},{0x0637,0xFEC1,0xFEC2,0xFEC3,0xFEC4},
                {0x0638,0xFEC5,0xFEC6,0xFEC7,0xFEC8},{0x0639,0xFEC9,0xFECA,0xFECB,0xFECC},
                {0x063A,0xFECD,0xFECE,0xFECF,0xFED0},{0x0641,0xFED1,0xFED2,0xFED3,0xFED4},
                {0x0642,0xFED5,0xFED6,0xFED7,0xFED8},{0x0643,0xFED9,0xFEDA,0xFEDB,0xFEDC},
                {0x0644,0xFEDD,0xFEDE,0xFEDF,0xFEE0},{0x0645,0xFEE1,0xFEE2,0xFEE3,0xFEE4},
                {0x0646,0xFEE5,0xFEE6,0xFEE7,0xFEE8},{0x0647,0xFEE9,0xFEEA,0xFEEB,0xFEEC},
                {0x0648,0xFEED,0xFEEE,0,0},{0x0649,0xFEEF,0xFEF0,0,0},
                {0x064A,0xFEF1,0xFEF2,0xFEF3,0xFEF4},{0x067E,0xFB56,0xFB57,0xFB58,0xFB59},
                {0x0686,0xFB7A,0xFB7B,0xFB7C,0xFB7D},{0x0698,0xFB8A,0xFB8B,0,0},
                {0x06AF,0xFB92,0xFB93,0xFB94,0xFB95},{0x06CC,0xFBFC,0xFBFD,0xFBFE,0xFBFF},
                {0x06A9,0xFB8E,0xFB8F,0xFB90,0xFB91},{0x06A4,0xFB6A,0xFB6B,0xFB6C,0xFB6D},
                {0x0671,0xFB50,0xFB51,0,0},
            };
            // Copies columns 1 to 4 into a new array per letter, so Forms[c][2] is the initial
            // form that JoinsBoth tests.
            for (int i = 0; i < t.GetLength(0); i++)
                Forms[(char)t[i, 0]] = new ushort[] { t[i, 1], t[i, 2], t[i, 3], t[i, 4] };
        }
        /// <summary>
        /// Covers only 0x0600–0x06FF, so Shape returns text holding only presentation forms
        /// unchanged.
        /// </summary>
        public static bool IsArabicBase(char c) { return c >= 0x0600 && c <= 0x06FF; }
        public static bool IsArabicAny(char c)
        {
            // Also includes 0x0750–0x077F and both presentation-form ranges, so text that is
            // already shaped still counts as Arabic.
            return (c >= 0x0600 && c <= 0x06FF) || (c >= 0x0750 && c <= 0x077F)
                   || (c >= 0xFB50 && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFF);
        }
        public static bool HasArabic(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (IsArabicAny(c)) return true;
            return false;
        }
        public static bool HasPresentationForms(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if ((c >= 0xFB50 && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFF)) return true;
            return false;
        }
        static bool HasArabicBase(string s)
        {
            foreach (char c in s) if (IsArabicBase(c)) return true;
            return false;
        }
        static bool IsMark(char c)
        {
            // Shape skips these when finding neighbours and leaves them out of its output.
            return (c >= 0x064B && c <= 0x065F) || c == 0x0670
                   || (c >= 0x06D6 && c <= 0x06ED);
        }
        static bool JoinsBoth(char c)
        {
            // A letter joins to the following one if it has an initial form, or if it is 0x0640.
            ushort[] f; return c == 0x0640 || (Forms.TryGetValue(c, out f) && f[2] != 0);
        }
        static bool JoinsRight(char c)
        {
            // A letter accepts a join from the preceding one if it is in Forms (except 0x0621) or
            // is 0x0640.
            return c == 0x0640 || (Forms.ContainsKey(c) && c != 0x0621);
        }
        public static Dir Classify(char c)
        {
            // Digits 0x0660–0x0669 and 0x06F0–0x06F9 count as Dir.L so numbers read left to
            // right, the listed punctuation and number separators are neutral, and every other
            // Arabic code point is Dir.R.
            if (IsArabicAny(c)) return ((c >= 0x0660 && c <= 0x0669) || (c >= 0x06F0 && c <= 0x06F9)) ? Dir.L
                                       : (c == '،' || c == '؛' || c == '؟' || c == 0x066A || c == 0x066B || c == 0x066C) ? Dir.N
                                       : Dir.R;
            // Letters and digits of any other script are Dir.L; spaces, symbols and everything
            // else are Dir.N.
            if (char.IsLetterOrDigit(c)) return Dir.L;
            return Dir.N;
        }
        static bool IsMirrored(char c, out char m)
        {
            // The default case returns c itself along with false.
            switch (c)
            {
                case '(': m = ')'; return true; case ')': m = '('; return true;
                case '[': m = ']'; return true; case ']': m = '['; return true;
                case '{': m = '}'; return true; case '}': m = '{'; return true;
                case '<': m = '>'; return true; case '>': m = '<'; return true;
                case '«': m = '»'; return true; case '»': m = '«'; return true;
                case '‹': m = '›'; return true; case '›': m = '‹'; return true;
                default: m = c; return false;
            }
        }
        public static string Shape(string s) { return Shape(s, false); }
        public static string Shape(string s, bool richText)
        {
            // Null, empty, or text without a base letter is returned as the same instance.
            if (string.IsNullOrEmpty(s) || !HasArabicBase(s)) return s;
            StringBuilder o = new StringBuilder(s.Length);
            int n = s.Length;
            bool[] inTag = new bool[n];
            if (richText)
            {
                bool inT = false;
                // A tag starts at '<' followed by a letter or '/'. Its closing '>' is still
                // marked, because inTag[i] is set before inT is cleared. An unclosed tag marks the
                // rest of the string.
                for (int i = 0; i < n; i++)
                {
                    if (s[i] == '<' && i + 1 < n && (char.IsLetter(s[i + 1]) || s[i + 1] == '/')) inT = true;
                    inTag[i] = inT;
                    if (inT && s[i] == '>') inT = false;
                }
            }
            // Returns the nearest non-mark index on each side, or -1 at the string edge or when a
            // tag character comes first, so letters never join across a tag.
            Func<int, int> prevReal = delegate (int i)
            {
                for (int j = i - 1; j >= 0; j--) { if (inTag[j]) return -1; if (!IsMark(s[j])) return j; }
                return -1;
            };
            Func<int, int> nextReal = delegate (int i)
            {
                for (int j = i + 1; j < n; j++) { if (inTag[j]) return -1; if (!IsMark(s[j])) return j; }
                return -1;
            };
            for (int k = 0; k < n; k++)
            {
                char ch = s[k];
                if (inTag[k]) { o.Append(ch); continue; }
                if (IsMark(ch)) continue;
                ushort[] f;
                // Characters not in Forms are copied as they are, except that a mirrored bracket
                // is swapped when ResolveNeutral finds its context to be Dir.R.
                if (Forms.TryGetValue(ch, out f))
                {
                    int p = prevReal(k), nx = nextReal(k);
                    bool prevJoins = p >= 0 && JoinsBoth(s[p]);
                    // 0x0644 before a LamAlef key is emitted as one ligature, and k jumps to that
                    // key, so both letters and any marks between them are consumed.
                    if (ch == 0x0644 && nx >= 0 && LamAlef.ContainsKey(s[nx]))
                    { o.Append((char)(prevJoins ? LamAlef[s[nx]] + 1 : LamAlef[s[nx]])); k = nx; continue; }
                    // The next letter is considered only when this letter has an initial form;
                    // letters without one never join forward.
                    bool nxtJoins = f[2] != 0 && nx >= 0 && JoinsRight(s[nx]);
                    // For three joining letters, the middle one gets f[3], the first gets f[2] and
                    // the last gets f[1]. A missing form falls through to the next option, ending
                    // at f[0].
                    ushort form = (prevJoins && nxtJoins && f[3] != 0) ? f[3]
                        : (prevJoins && f[1] != 0) ? f[1]
                        : (nxtJoins && f[2] != 0) ? f[2] : f[0];
                    o.Append((char)form);
                }
                else { char mirror; o.Append((IsMirrored(ch, out mirror) && ResolveNeutral(s, k, inTag) == Dir.R) ? mirror : ch); }
            }
            return o.ToString();
        }
        static Dir ResolveNeutral(string s, int i, bool[] inTag)
        {
            // Both sides default to Dir.R, so a bracket at either end of the string, or next to
            // only neutrals, counts as Dir.R. Tag characters are skipped.
            Dir before = Dir.R, after = Dir.R;
            for (int j = i - 1; j >= 0; j--) if (!inTag[j]) { Dir d = Classify(s[j]); if (d != Dir.N) { before = d; break; } }
            for (int j = i + 1; j < s.Length; j++) if (!inTag[j]) { Dir d = Classify(s[j]); if (d != Dir.N) { after = d; break; } }
            return (before == Dir.L && after == Dir.L) ? Dir.L : Dir.R;
        }
        static bool IsNumberJoiner(char c)
        {
            // Separators that may stay inside a number run in VisualOrder.
            return c == '/' || c == '.' || c == ',' || c == ':' || c == '%' || c == '+' || c == '-' || c == '$' || c == '#' || c == 0x066A || c == 0x066B || c == 0x066C;
        }
        static bool IsDigit(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 0x0660 && c <= 0x0669) || (c >= 0x06F0 && c <= 0x06F9);
        }
        public static int[] VisualOrder(IList<char> chars)
        {
            int n = chars.Count;
            Dir[] dir = new Dir[n];
            // Entries equal to '\0' are forced to Dir.N.
            for (int i = 0; i < n; i++) dir[i] = chars[i] == '\0' ? Dir.N : Classify(chars[i]);
            for (int i = 0; i < n; i++)
            {
                // Separators in the two set become Dir.L only between two digits, as in 3.5 or
                // 12:30. The others need a digit on just one side, as in 50% or -4.
                if (dir[i] != Dir.N || !IsNumberJoiner(chars[i])) continue;
                bool pd = i > 0 && IsDigit(chars[i - 1]), nd = i + 1 < n && IsDigit(chars[i + 1]);
                char cc = chars[i]; bool two = cc == '.' || cc == ',' || cc == ':' || cc == '/' || cc == 0x066B || cc == 0x066C;
                if (two ? (pd && nd) : (pd || nd)) dir[i] = Dir.L;
            }
            Dir[] r = new Dir[n];
            // A remaining neutral becomes Dir.L only when the nearest strong character on both
            // sides is Dir.L. Edges count as Dir.R, so in "ab ج" the space resolves to Dir.R.
            for (int i = 0; i < n; i++)
            {
                if (dir[i] != Dir.N) { r[i] = dir[i]; continue; }
                Dir bef = Dir.R, aft = Dir.R;
                for (int j = i - 1; j >= 0; j--) if (dir[j] != Dir.N) { bef = dir[j]; break; }
                for (int j = i + 1; j < n; j++) if (dir[j] != Dir.N) { aft = dir[j]; break; }
                r[i] = (bef == Dir.L && aft == Dir.L) ? Dir.L : Dir.R;
            }
            // Starts as a full reversal; order[v] is the source index shown at visual slot v,
            // counted from the left.
            int[] order = new int[n];
            for (int i = 0; i < n; i++) order[i] = n - 1 - i;
            int st = 0;
            // Each maximal run of Dir.L slots is reversed again so it reads left to right. For "ab
            // ج" (indices 0–3), [3,2,1,0] becomes [3,2,0,1].
            while (st < n)
            {
                if (r[order[st]] != Dir.L) { st++; continue; }
                int en = st;
                while (en + 1 < n && r[order[en + 1]] == Dir.L) en++;
                Array.Reverse(order, st, en - st + 1);
                st = en + 1;
            }
            return order;
        }
    }

    /// <summary>
    /// Classify and VisualOrder give Dir.N to characters whose direction is then taken from the
    /// nearest non-N neighbours.
    /// </summary>
    public enum Dir { R, L, N }
}
