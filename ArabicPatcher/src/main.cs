/*
 * Reads a line-based key=value settings text embedded in the running assembly and builds a
 * GameConfig holding game detection data and one or more Variant objects. Load opens the embedded
 * text and hands it to Parse. Parse walks the lines in order and adds each patch entry to the
 * variant opened most recently, so line order matters. PatchFile, AddFile, RegionPatch and
 * AppendPatch are plain records filled from pipe-separated values, and OpenResource later fetches
 * the embedded resources they name. Short or non-numeric entries surface as exceptions from Parse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ArabicPatcher
{
    /// بيانات ملف واحد داخل التعريب
    public class PatchFile
    {
        public string RelPath;
        public string OrigMd5;   // الملف الأصلي
        public long OrigSize;
        public string ArMd5;     // الملف المعرّب
        public long ArSize;
        public string FwdRes, RevRes; // الفرق الأمامي والعكسي (مضغوطان داخل الملف)
        /// <summary>
        /// Filled only by OldAr lines and kept parallel to OldArSize, so index i of both lists
        /// describes the same older fingerprint and size.
        /// </summary>
        public List<string> OldArMd5 = new List<string>();  // بصمات التعريب القديمة (من إصدارات سابقة)
        public List<long> OldArSize = new List<long>();
    }

    // ملف يُضاف/يُستبدل كاملاً
    public class AddFile
    {
        public string RelPath, Md5, Res;
        public long Size;
        /// <summary>
        /// True only when the fifth Add field is exactly "1"; any other value or a missing field
        /// gives false.
        /// </summary>
        public bool Shared; // مشترك بين نسخ مختلفة لنفس اللعبة
    }

    // تعديل بايتات داخل ملف أصلي - bsdiff
    public class RegionPatch
    {
        public string RelPath;
        public string OrigMd5;    // بصمة الملف الأصلي
        public string ArMd5;      // الملف بعد التصحيح
        public string Res;        // الفرق (bsdiff كامل صغير)
        public long FileSize;     // حجم الملف المتوقع
        public long Offset;        // موقع التعديل (قديم، لعرض الحالة)
        public int Length;         // سعة التعديل
        public List<string> OldArMd5 = new List<string>(); // بصمات النسخ المعرّبة القديمة
    }

    // تعديل بإلحاق بيانات جديدة في آخر الملف + تصحيح فهرس BSA داخل FAT
    public class AppendPatch
    {
        public string RelDat;     // الملف المُلحق به (.dat)
        public string RelFat;     // فهرس BSA الذي يشير إليه (.fat)
        public long OrigDatSize;  // حجم الـ dat الأصلي (موضع الإلحاق)
        public string OrigFatMd5;
        public string ArFatMd5;
        public long BlobSize;
        public string BlobMd5;    // البصمة بعد الإلحاق
        public string BlobRes;    // المقطع الملحق (مضغوط)
        /// <summary>
        /// FatRevRes is null when the tenth Append field is absent or empty.
        /// </summary>
        public string FatFwdRes, FatRevRes;
    }

    // نسخة تعريب (مثل الحزم أو نسخة الوندوز)
    public class Variant
    {
        /// <summary>
        /// Variants created implicitly by entries that come before any Variant line keep this name.
        /// </summary>
        public string Name = "default";
        public List<PatchFile> Files = new List<PatchFile>();
        public List<string> Markers = new List<string>();
        public List<AddFile> Adds = new List<AddFile>();
        public List<RegionPatch> Regions = new List<RegionPatch>();
        // إعداد اللعبة
        public string ModsXml, ModFolder, ModName;
        public List<AppendPatch> Appends = new List<AppendPatch>();
        public List<RegionPatch> Inplace = new List<RegionPatch>(); // تعديلات بحجم ثابت داخل الملف نفسه
        // بلانتيفاير: ملحق (Module) داخل مجلد Modules
        public string BlModule, BlLanguage = "Arabic";
        public List<string> BlRequire = new List<string>(), BlConflict = new List<string>();
    }

    // إعدادات اللعبة التي يُعرّبها البرنامج (game.ini داخل الـ exe)
    public class GameConfig
    {
        public string Id, Name;
        /// <summary>
        /// Reads the resource named "game.ini" as UTF-8 and throws InvalidOperationException when
        /// it is not embedded.
        /// </summary>
        public static GameConfig Load()
        {
            using (Stream s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("game.ini"))
            {
                if (s == null) throw new InvalidOperationException("ملف إعدادات اللعبة مفقود");
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    return Parse(r.ReadToEnd());
            }
        }

        public static GameConfig Parse(string text)
        {
            GameConfig g = new GameConfig();
            Variant cur = null;
            // Splitting on '\n' and then trimming also strips a trailing '\r', so CRLF text parses
            // the same as LF text.
            foreach (string line0 in text.Split('\n'))
            {
                string line = line0.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Only the first '=' separates key from value, so a value may itself contain '='.
                // Lines without one, and keys not handled by the switch, are skipped silently.
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "Id": g.Id = val; break;
                    case "Name": g.Name = val; break;
                    case "Version": g.Version = val; break;
                    case "Platforms": g.Platforms = val; break;
                    case "SteamFolder": g.SteamFolders.Add(val); break;
                    case "Registry": g.RegistryPaths.Add(val); break;
                    case "KnownPath": g.KnownPaths.Add(val); break;
                    case "Process": g.Processes.Add(val); break;
                    // Turns the two-character sequence backslash-n into a real line break, so a
                    // multi-line note can sit on one settings line.
                    case "DoneNote": g.DoneNote = val.Replace("\\n", "\n"); break;
                    case "Variant":
                        // Starts a new variant, and every later patch line until the next Variant
                        // line is added to it.
                        cur = new Variant { Name = val };
                        g.Variants.Add(cur); break;
                    case "File":
                        // Entries that appear before any Variant line go into an implicit variant
                        // named "default", which is created once and then reused.
                        if (cur == null) { cur = new Variant(); g.Variants.Add(cur); }
                        string[] f = val.Split('|');
                        // Needs at least six fields: path, original fingerprint, original size,
                        // translated fingerprint, translated size and forward resource. Fewer
                        // fields throw IndexOutOfRangeException, and a non-numeric size throws
                        // FormatException. RevRes is null when the seventh field is missing or
                        // empty.
                        cur.Files.Add(new PatchFile {
                            RelPath = f[0], OrigMd5 = f[1], OrigSize = long.Parse(f[2]),
                            ArMd5 = f[3], ArSize = long.Parse(f[4]),
                            FwdRes = f[5], RevRes = f.Length > 6 && f[6].Length > 0 ? f[6] : null });
                        break;
                    case "Marker":
                        if (cur == null) { cur = new Variant(); g.Variants.Add(cur); }
                        cur.Markers.Add(val); break;
                    case "Add":
                        if (cur == null) { cur = new Variant(); g.Variants.Add(cur); }
                        string[] a = val.Split('|');
                        cur.Adds.Add(new AddFile {
                            RelPath = a[0], Md5 = a[1], Size = long.Parse(a[2]), Res = a[3],
                            Shared = a.Length > 4 && a[4] == "1" });
                        break;
                    case "Region":
                    case "Inplace": // bsdiff كامل للملف نفسه
                        if (cur == null) { cur = new Variant(); g.Variants.Add(cur); }
                        string[] rg = val.Split('|');
                        // Region and Inplace share one format,
                        // path|size|offset|length|original|translated|resource, with an optional
                        // eighth field of comma-separated old fingerprints. Blank items are
                        // dropped, so "a,,b" yields two entries.
                        RegionPatch rp = new RegionPatch { RelPath = rg[0], FileSize = long.Parse(rg[1]),
                            Offset = long.Parse(rg[2]), Length = int.Parse(rg[3]),
                            OrigMd5 = rg[4], ArMd5 = rg[5], Res = rg[6] };
                        if (rg.Length > 7) foreach (string om in rg[7].Split(','))
                            if (om.Trim().Length > 0) rp.OldArMd5.Add(om.Trim());
                        (key == "Region" ? cur.Regions : cur.Inplace).Add(rp);
                        break;
                    case "Append":
                        if (cur == null) { cur = new Variant(); g.Variants.Add(cur); }
                        string[] ap = val.Split('|');
                        // Requires at least nine fields: dat path, fat path, original dat size,
                        // two fat fingerprints, blob size, blob fingerprint, blob resource and fat
                        // forward resource.
                        cur.Appends.Add(new AppendPatch { RelDat = ap[0], RelFat = ap[1],
                            OrigDatSize = long.Parse(ap[2]),
                            OrigFatMd5 = ap[3], ArFatMd5 = ap[4], BlobSize = long.Parse(ap[5]),
                            BlobMd5 = ap[6], BlobRes = ap[7], FatFwdRes = ap[8],
                            FatRevRes = ap.Length > 9 && ap[9].Length > 0 ? ap[9] : null });
                        break;
                    case "ModsXml":
                        if (cur == null) { cur = new Variant(); g.Variants.Add(cur); }
                        string[] mx = val.Split('|');
                        cur.ModsXml = mx[0]; cur.ModFolder = mx[1];
                        // When the third field is absent, the folder doubles as the mod name. For
                        // example "x|Ar" sets both ModFolder and ModName to "Ar".
                        cur.ModName = mx.Length > 2 ? mx[2] : mx[1]; break;
                    case "Bannerlord":
                        if (cur == null) { cur = new Variant(); g.Variants.Add(cur); }
                        // ModuleId|Language|Require1,Require2|Conflict1,Conflict2
                        string[] bl = val.Split('|');
                        cur.BlModule = bl[0];
                        if (bl.Length > 1 && bl[1].Length > 0) cur.BlLanguage = bl[1];
                        // Requirement and conflict lists are comma-separated, with surrounding
                        // whitespace trimmed and empty items skipped.
                        if (bl.Length > 2) foreach (string r in bl[2].Split(','))
                            if (r.Trim().Length > 0) cur.BlRequire.Add(r.Trim());
                        if (bl.Length > 3) foreach (string c in bl[3].Split(','))
                            if (c.Trim().Length > 0) cur.BlConflict.Add(c.Trim());
                        break;
                    case "OldAr": // بصمة تعريب قديمة لملف: المسار|البصمة|الحجم
                        // OldAr lines that come before any variant are ignored.
                        if (cur == null) break;
                        string[] oa = val.Split('|');
                        // Matches only files already added to the current variant, so an OldAr
                        // line must follow its File line or it is dropped silently. Paths are
                        // compared case-insensitively, and every matching entry is updated.
                        foreach (PatchFile pf in cur.Files)
                            if (string.Equals(pf.RelPath, oa[0], StringComparison.OrdinalIgnoreCase))
                            {
                                pf.OldArMd5.Add(oa[1]);
                                pf.OldArSize.Add(long.Parse(oa[2]));
                            }
                        break;
                }
            }
            // A lone Variant line already satisfies this check, so a variant with no entries is
            // still accepted.
            if (g.Variants.Count == 0) throw new InvalidOperationException("لا توجد ملفات تعريب في الإعدادات");
            return g;
        }

        /// <summary>
        /// Returns the embedded stream without disposing it, so the caller owns it and must close
        /// it. It throws instead of returning null when the name is not embedded.
        /// </summary>
        public static Stream OpenResource(string name)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s == null) throw new InvalidOperationException("ملف التعريب مفقود داخل البرنامج: " + name);
            return s;
        }

        /// <summary>
        /// Instance field initializers run on construction whatever their position, so these lists
        /// already exist when Parse calls Add on them.
        /// </summary>
        public string Version = "1.0";
        public string Platforms = "";
        public List<string> SteamFolders = new List<string>();
        public List<string> RegistryPaths = new List<string>();
        public List<string> KnownPaths = new List<string>();
        public List<string> Processes = new List<string>();
        public string DoneNote = "";
        /// <summary>
        /// Holds the variants in the order their Variant line, or first implicit entry, appears in
        /// the settings.
        /// </summary>
        public List<Variant> Variants = new List<Variant>();
    }
}

namespace ArabicPatcher
{
    static class Program
    {
        // يقرأ إعدادات اللعبة المضمّنة ثم يفتح النافذة
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            GameConfig cfg;
            try { cfg = GameConfig.Load(); }
            catch (Exception e)
            {
                MessageBox.Show("تعذّر قراءة إعدادات البرنامج:\n" + e.Message, "تعريب", MessageBoxButtons.OK, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                return;
            }
            Application.Run(new MainForm(cfg));
        }
    }
}
