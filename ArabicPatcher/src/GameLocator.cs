/*
 * Locates a game's install folder by producing candidate paths in priority order, correcting each
 * one with Normalize and accepting it only when IsGameDir finds every file of some variant. Find
 * walks Candidates lazily, so cheap sources such as the folder remembered in the per-user registry
 * key and the launcher library folders are checked before costly ones such as listing every fixed
 * drive. Find stops at the first ordinary install and holds the first store-protected one as a
 * fallback. DeepScan is a separate, slower route that walks whole directory trees looking for one
 * distinctive file per variant, reporting progress and polling a cancel callback. Remember writes
 * the chosen folder back so Saved returns it first next time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ArabicPatcher {
    /// <summary>
    /// All members are static and keep no state besides the read-only SkipNames set; the remembered
    /// folder lives in the registry under SaveKey followed by the game's Id.
    /// </summary>
    public static class GameLocator {
        /// <summary>
        /// The trailing backslash lets the game Id be appended directly, giving one subkey per
        /// game.
        /// </summary>
        const string SaveKey = @"Software\ObnoLio\";

        // =====================================================================
        //                       التعرف الصارم على النسخة
        // لا نكتفي بوجود ملف واحد — نشترط وجود ملفات مميزة للنسخة.
        // هذا يمنع "اكتشاف" مجلدات لا علاقة لها أو نسخ أخرى من نفس اللعبة.
        // =====================================================================
        public static bool IsGameDir(GameConfig cfg, string dir) {
            // Null or empty paths are rejected before any file-system call is made.
            if (string.IsNullOrEmpty(dir)) return false;
            try {
                if (!Directory.Exists(dir)) return false;
                foreach (Variant v in cfg.Variants) {
                    // A variant with neither files nor markers starts false and can never match,
                    // so an empty definition cannot accept an arbitrary existing folder.
                    bool ok = v.Files.Count + v.Markers.Count > 0;
                    // Every patch file path, taken relative to dir, must exist; one missing file
                    // rejects this variant and the loop moves on to the next one.
                    foreach (PatchFile f in v.Files)
                        if (!File.Exists(Path.Combine(dir, f.RelPath))) { ok = false; break; }
                    foreach (string m in v.Markers)
                        if (!File.Exists(Path.Combine(dir, m))) { ok = false; break; }
                    // One fully matching variant is enough; variants are tried in their configured
                    // order.
                    if (ok) return true;
                }
            } catch { }
            // Also reached when a file-system exception such as access denied or an invalid path
            // was swallowed above, so errors read as "not the game".
            return false;
        }

        // =====================================================================
        //                       تطبيقات مغلقة
        // =====================================================================
        // تثبيتات Xbox / Microsoft Store مثبّتة داخل مجلد تدير ويندوز صلاحياته
        // بنفسها.
        public static bool IsStoreProtected(string dir) {
            // Plain substring test with a backslash on both sides, so a path that ends in
            // WindowsApps without a trailing separator does not count.
            return dir != null && dir.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// True for store-protected paths and also for any path containing an XboxGames segment.
        /// </summary>
        public static bool IsXbox(string dir) {
            return dir != null
                && (IsStoreProtected(dir) || dir.IndexOf(@"\XboxGames\", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // =====================================================================
        //   تصحيح الاختيار: كثيراً ما يختار المستخدم "مكتبة Steam" أو "مجلد
        //   common" بدل مجلد اللعبة نفسه. نصعد حتى العثور على المجلد المطلوب.
        // =====================================================================
        public static string Normalize(GameConfig cfg, string picked) {
            if (string.IsNullOrEmpty(picked)) return null;
            try {
                // Strips surrounding spaces, quotes and trailing backslashes, so a pasted value
                // like "D:\Games\X\" in quotes becomes D:\Games\X.
                string p = picked.Trim().Trim('"').TrimEnd('\\');
                // A bare drive such as D: would refer to that drive's current directory, so the
                // root backslash is restored, giving D:\.
                if (p.Length == 2 && p[1] == ':') p += "\\";
                if (IsGameDir(cfg, p)) return p;
                var d = new DirectoryInfo(p);
                // Checks up to three levels: up=0 rechecks p itself, then its parent and
                // grandparent, so a pick like <game>\bin\x64 is corrected to <game>.
                for (int up = 0; up < 3 && d != null; up++, d = d.Parent)
                    if (IsGameDir(cfg, d.FullName)) return d.FullName;
                // ربما اختار جذراً (مثل D:\) أو مجلد common
                if (Directory.Exists(p)) {
                    // Then searches two levels down, checking each child before that child's own
                    // subfolders and returning the first match; this handles a drive root or
                    // library folder picked instead of the game folder.
                    foreach (string sub in Directory.GetDirectories(p)) {
                        if (IsGameDir(cfg, sub)) return sub;
                        // A child that cannot be listed is skipped without ending the outer loop.
                        try { foreach (string s2 in Directory.GetDirectories(sub))
                            if (IsGameDir(cfg, s2)) return s2; } catch { }
                    }
                }
            } catch { }
            // Null when nothing within three levels up or two levels down matches, or when the
            // path itself was invalid.
            return null;
        }

        // =====================================================================
        //   التثبيت العادي أولاً؛ المحمي (المتجر) لا يُعاد إلا إن لم توجد
        //   نسخة عادية صالحة.
        // =====================================================================
        public static string Find(GameConfig cfg) {
            // The case-insensitive set means a folder offered by several sources is normalized
            // only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string xbox = null;
            foreach (string cand in Candidates(cfg)) {
                // Only the raw candidate text is deduplicated; two different candidates that
                // normalize to the same folder are both checked.
                if (string.IsNullOrEmpty(cand) || !seen.Add(cand)) continue;
                string g = Normalize(cfg, cand);
                if (g == null) continue;
                // Only the first store-protected match is kept, and the search continues in case
                // an ordinary install turns up later.
                if (IsStoreProtected(g)) { if (xbox == null) xbox = g; continue; }
                return g;           // نسخة عادية — نفضلها
            }
            return xbox;            // لا بديل إلا محمية فنردها
        }

        /// <summary>
        /// Reads the Path value of the per-game subkey; a missing key, a non-string value or any
        /// exception gives null, which Find skips.
        /// </summary>
        static string Saved(GameConfig cfg) {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SaveKey + cfg.Id))
                      return k == null ? null : k.GetValue("Path") as string; } catch { return null; }
        }
        public static void Remember(GameConfig cfg, string dir) {
            // CreateSubKey opens the per-game key or creates it; any failure is ignored, so
            // remembering is best effort.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SaveKey + cfg.Id))
                      k.SetValue("Path", dir); } catch { }
        }

        // =====================================================================
        //   كل أقراص النظام الثابتة (للمسح العميق)
        // =====================================================================
        static IEnumerable<string> FixedDrives() {
            // Only fixed drives that report ready are listed, so removable, network and empty
            // drives are skipped; an error on one drive skips only that drive.
            var res = new List<string>();
            try {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                    try { if (d.DriveType == DriveType.Fixed && d.IsReady)
                              res.Add(d.RootDirectory.FullName); } catch { }
            } catch { }
            return res;
        }
        static IEnumerable<string> SafeDirs(string dir) {
            // Returns immediate subdirectories, or an empty array when the folder is missing or
            // cannot be listed, so callers iterate without checks.
            try { if (Directory.Exists(dir)) return Directory.GetDirectories(dir); }
            catch { }
            return new string[0];
        }

        // قيمة من سجل ويندوز — تُجرَّب بعرضَي السجل ٣٢/٦٤ بت
        static List<string> RegValues(string spec) {
            var res = new List<string>();
            // spec has the form hive|subkey|valueName, e.g. HKLM|SOFTWARE\X|InstallDir; any hive
            // text other than HKCU means LocalMachine, and a missing third part reads the key's
            // default value.
            string[] parts = spec.Split('|');
            // Both registry views are read, so the same value can be added twice; Find's seen set
            // drops the repeat.
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView v in views) {
                try {
                    RegistryHive hive = parts[0] == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
                    using (RegistryKey b = RegistryKey.OpenBaseKey(hive, v))
                    using (RegistryKey k = b.OpenSubKey(parts[1]))
                        if (k != null) res.Add(k.GetValue(parts.Length > 2 ? parts[2] : "") as string);
                } catch { }
            }
            return res;
        }
        // جميع قيم باسم معيّن تحت مجلد مشترك (مثل HKLM\SOFTWARE\GOG.com\Games\*)
        static List<string> SubkeyValues(RegistryHive hive, string root, params string[] names) {
            // Reads the named values from every direct subkey of root in both views; empty or
            // non-string values are skipped, and an unreadable subkey loses only its own values.
            var res = new List<string>();
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView v in views) {
                try {
                    using (RegistryKey b = RegistryKey.OpenBaseKey(hive, v))
                    using (RegistryKey k = b.OpenSubKey(root)) {
                        // The continue inside the using blocks still disposes the opened keys
                        // before the next view is tried.
                        if (k == null) continue;
                        foreach (string sub in k.GetSubKeyNames())
                            try { using (RegistryKey sk = k.OpenSubKey(sub)) {
                                foreach (string nm in names) {
                                    string val = sk.GetValue(nm) as string;
                                    if (!string.IsNullOrEmpty(val)) res.Add(val);
                                }
                            } } catch { }
                    }
                } catch { }
            }
            return res;
        }

        // مجلدات تثبيت منصة إيبك EGS (كل القيم)
        public static IEnumerable<string> EpicRoots() { return EpicInstalls(); }

        // مجلدات التثبيت في كلٍّ من منصات الإطلاق
        public static List<string> LauncherRoots(string which) {
            var res = new List<string>();
            // which selects one launcher by its lowercase key, and any other value returns an
            // empty list; the third case reads a single value name where LauncherRegistry reads
            // three under the same key.
            switch (which) {
                case "gog":      res.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\GOG.com\Games", "path")); break;
                case "ubisoft":  res.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\Ubisoft\Launcher\Installs", "InstallDir")); break;
                case "rockstar": res.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\Rockstar Games", "InstallFolder")); break;
                case "ea":       res.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\EA Games", "Install Dir")); break;
            }
            // Forward slashes become backslashes so later path joins and the WindowsApps test see
            // a single separator style.
            for (int i = 0; i < res.Count; i++) res[i] = res[i].Replace('/', '\\');
            return res;
        }

        // مجلدات تثبيت منصات الإطلاق الشائعة في سجل ويندوز
        static IEnumerable<string> LauncherRegistry() {
            var res = new List<string>();
            res.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\GOG.com\Games", "path"));
            res.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\Ubisoft\Launcher\Installs", "InstallDir"));
            res.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\Rockstar Games", "InstallFolder", "InstallFolderSteam", "InstallFolderEpic"));
            res.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\EA Games", "Install Dir"));
            for (int i = 0; i < res.Count; i++) res[i] = res[i].Replace('/', '\\');
            return res;
        }

        // مواقع التثبيت المسجلة في قائمة إلغاء التثبيت لكشف المنصات غير المعروفة
        static IEnumerable<string> UninstallLocations() {
            var res = new List<string>();
            // Covers programs registered both machine-wide and per user; most entries are not this
            // game and are rejected by Normalize in Find.
            res.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "InstallLocation"));
            res.AddRange(SubkeyValues(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "InstallLocation"));
            return res;
        }

        static IEnumerable<string> EpicInstalls() {
            var res = new List<string>();
            try {
                // Each launcher manifest is a *.item file of JSON-style text under the common
                // application data folder; a regex pulls the first InstallLocation string from
                // each one.
                string manifests = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Epic\EpicGamesLauncher\Data\Manifests");
                if (Directory.Exists(manifests))
                    foreach (string item in Directory.GetFiles(manifests, "*.item")) {
                        try {
                            Match m = Regex.Match(File.ReadAllText(item), @"""InstallLocation""\s*:\s*""([^""]+)""");
                            // Escaped backslashes are collapsed, e.g. C:\\Games\\X becomes
                            // C:\Games\X; a file that cannot be read is skipped alone.
                            if (m.Success) res.Add(m.Groups[1].Value.Replace(@"\\", @"\").Replace('/', '\\'));
                        } catch { }
                    }
            } catch { }
            return res;
        }

        static List<string> SteamLibraries() {
            var roots = new List<string>();
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                    if (k != null) roots.Add((k.GetValue("SteamPath") as string ?? "").Replace('/', '\\'));
            } catch { }
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
                try {
                    using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Valve\Steam"))
                        if (k != null) roots.Add(k.GetValue("InstallPath") as string);
                } catch { }
            }
            var libs = new List<string>();
            var ls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string r in roots) {
                // Roots that are empty or no longer exist are skipped, and their library file is
                // not read.
                if (string.IsNullOrEmpty(r) || !Directory.Exists(r)) continue;
                // The set keeps the first spelling of each folder and drops duplicates that differ
                // only in case.
                if (ls.Add(r)) libs.Add(r);
                try {
                    string vdf = Path.Combine(r, "steamapps", "libraryfolders.vdf");
                    if (File.Exists(vdf))
                        foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s*""([^""]+)"""))
                        {
                            // Each "path" "..." pair in libraryfolders.vdf names one library
                            // folder; doubled backslashes are the file's escaping and are
                            // collapsed, and the folder is not checked for existence here.
                            string p = m.Groups[1].Value.Replace(@"\\", @"\");
                            if (ls.Add(p)) libs.Add(p);
                        }
                } catch { }
            }
            return libs;
        }

        // مجلدات مهملة لتسريع المسح ولتجنّب روابط إعادة التحليل
        static readonly HashSet<string> SkipNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Windows", "$Recycle.Bin", "System Volume Information", "WindowsApps", "$WinREAgent",
            "Recovery", "node_modules", ".git", "Temp", "WinSxS", "Installer", "Microsoft",
            "Packages", "Package Cache", "NVIDIA Corporation"
        };

        // =====================================================================
        //   المسح العميق: يأخذ اسم أول ملف مميز لكل نسخة ثم يمشي أشجار
        //   المجلدات في الجذور المعطاة (أو كل الأقراص الثابتة) ويبلّغ عن التقدم.
        public static string DeepScan(GameConfig cfg, Func<bool> cancelled, Action<string,double> progress,
                                       List<string> roots = null)
        {
            // Maps each variant's leaf file name to the relative paths ending in it, e.g. Game.exe
            // to [bin\Game.exe], so ScanTree tests each file it meets with one dictionary lookup.
            var targets = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (Variant v in cfg.Variants) {
                // Uses the variant's first patch file, or its first marker when it has no files,
                // with separators converted to match FullName in ScanTree.
                string rel = (v.Files.Count > 0 ? v.Files[0].RelPath : v.Markers[0]).Replace('\\', Path.DirectorySeparatorChar);
                string leaf = Path.GetFileName(rel);
                if (!targets.ContainsKey(leaf)) targets[leaf] = new List<string>();
                targets[leaf].Add(rel);
            }
            // Without explicit roots every ready fixed drive is scanned.
            List<string> scanRoots = roots ?? new List<string>(FixedDrives());
            var work = new List<KeyValuePair<string,string>>();   // (جذر, مجلد ابن)
            // Work is split into first-level children of each root, minus SkipNames, so progress
            // advances per child; files lying directly in a root are never examined.
            foreach (string root in scanRoots)
                foreach (string child in SafeDirs(root))
                    if (!SkipNames.Contains(Path.GetFileName(child)))
                        work.Add(new KeyValuePair<string,string>(root, child));
            if (work.Count == 0) return null;
            string found = null;
            // The loop stops at the first child tree that yields a match.
            for (int i = 0; i < work.Count && found == null; i++) {
                if (cancelled()) return null;
                // Progress is reported before each child, as i/work.Count, e.g. child 5 of 20
                // gives 0.25, so the fraction stays below 1.
                progress("جارٍ البحث في " + work[i].Value, (double)i / work.Count);
                found = ScanTree(cfg, work[i].Value, targets, cancelled);
            }
            return found;
        }

        static string ScanTree(GameConfig cfg, string root, Dictionary<string, List<string>> targets, Func<bool> cancelled) {
            // Depth-first walk with an explicit stack, avoiding recursion limits on deep trees.
            var stack = new Stack<string>();
            stack.Push(root);
            int ops = 0;
            while (stack.Count > 0) {
                // Cancellation is polled only when ops is a multiple of 64, limiting callback
                // cost; a cancelled scan returns null.
                if ((++ops & 63) == 0 && cancelled()) return null;
                string dir = stack.Pop();
                IEnumerable<FileSystemInfo> entries;
                // A folder that cannot be opened is skipped; enumeration is lazy, so later errors
                // are caught below and abandon only the rest of that folder.
                try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos(); }
                catch { continue; }
                try {
                    foreach (FileSystemInfo fi in entries) {
                        if ((fi.Attributes & FileAttributes.Directory) != 0) {
                            // Reparse points such as junctions and symbolic links are not
                            // followed, which avoids loops and repeated visits.
                            if ((fi.Attributes & FileAttributes.ReparsePoint) == 0
                                && !SkipNames.Contains(fi.Name))
                                stack.Push(fi.FullName);
                            continue;
                        }
                        List<string> rels;
                        if (!targets.TryGetValue(fi.Name, out rels)) continue;
                        string full = fi.FullName;
                        foreach (string rel in rels) {
                            // The path must end with a separator plus the whole relative path,
                            // e.g. full D:\G\X\bin\Game.exe with rel bin\Game.exe.
                            if (!full.EndsWith(Path.DirectorySeparatorChar + rel, StringComparison.OrdinalIgnoreCase))
                                continue;
                            // Removing rel and its separator gives D:\G\X in that example, which
                            // must still pass IsGameDir's full check.
                            string cand = full.Substring(0, full.Length - rel.Length - 1);
                            if (IsGameDir(cfg, cand)) return cand;
                        }
                    }
                } catch { }
            }
            return null;
        }

        // كل المسارات المرشحة بترتيب الأولوية
        static IEnumerable<string> Candidates(GameConfig cfg) {
            // ١) آخر مجلد صحيح محفوظ (الأسرع)
            yield return Saved(cfg);

            // ٢) مكتبات Steam: كل مجلد <مكتبة>\steamapps\common
            List<string> libs = SteamLibraries();
            // The library list is built once and reused by step 8; as this is an iterator, nothing
            // further runs until Find asks for more, so an early match skips the remaining
            // registry and drive work.
            foreach (string lib in libs) {
                string common = Path.Combine(lib, "steamapps", "common");
                // SteamFolders holds the folder names this game may use under a library's common
                // folder.
                foreach (string f in cfg.SteamFolders) yield return Path.Combine(common, f);
            }

            // ٣) تسجيل ويندوز
            foreach (string k in cfg.RegistryPaths)
                foreach (string r in RegValues(k)) yield return r;

            // ٤) مسارات معروفة خاصة باللعبة
            foreach (string k in cfg.KnownPaths)
                yield return Environment.ExpandEnvironmentVariables(k);

            // ٥) منصة إيبك EGS — كل تثبيتات المانيفست
            foreach (string p in EpicInstalls()) yield return p;

            // ٦) منصات الإطلاق في السجل (GOG, Rockstar, Ubisoft, EA)
            foreach (string p in LauncherRegistry()) yield return p;
            // ٧) مواقع التثبيت في قائمة إلغاء التثبيت
            foreach (string p in UninstallLocations()) yield return p;

            // ٨) كل مجلد داخل steamapps\common في كل مكتبة Steam
            foreach (string lib in libs) {
                // Every game folder in each library is offered; Normalize accepts only one that
                // holds this game's files, looking two levels down as well.
                foreach (string br in SafeDirs(Path.Combine(lib, "steamapps", "common")))
                    yield return br;
            }
            // ٩) مجلدات الإطلاق الأشهر داخل أي قرص
            foreach (string drv in FixedDrives()) {
                // For each drive, common library locations are tried with the game's expected
                // folder names.
                string[] roots = {
                    "SteamLibrary", "Steam", @"Program Files (x86)\Steam", @"Program Files\Steam",
                    @"Games\Steam", @"Games\SteamLibrary"
                };
                foreach (string sub in roots) {
                    string common = Path.Combine(drv, sub, "steamapps", "common");
                    foreach (string f in cfg.SteamFolders) yield return Path.Combine(common, f);
                }
                string[] games = {
                    @"Program Files\Epic Games", "Epic Games", @"Games\Epic Games", "Games",
                    @"Program Files\GOG Galaxy\Games", "GOG Games", @"Program Files (x86)\Ubisoft\Ubisoft Game Launcher\games",
                    @"Program Files\Rockstar Games", @"Program Files\EA Games"
                };
                // Every subfolder of these common game directories is offered; directories that do
                // not exist yield nothing through SafeDirs.
                foreach (string sub in games)
                    foreach (string b in SafeDirs(Path.Combine(drv, sub)))
                        yield return b;
                // Each child of XboxGames is offered with Content appended rather than as itself.
                foreach (string b in SafeDirs(Path.Combine(drv, "XboxGames")))
                    yield return Path.Combine(b, "Content");
            }
        }
    }
}
