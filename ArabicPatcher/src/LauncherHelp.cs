/*
 * Shows, right to left, how to verify or repair the game's files in the launcher that the game
 * folder belongs to, or the steps of every launcher in short when that cannot be told.
 */
using System;
using System.Windows.Forms;

namespace ArabicPatcher
{
    public static class LauncherHelp
    {
        const string Steam = "Steam: المكتبة ← اضغط بالزر الأيمن على اللعبة ← خصائص ← الملفات المثبّتة ← التحقق من سلامة ملفات اللعبة.";
        const string Epic = "Epic Games: المكتبة ← النقاط الثلاث بجانب اللعبة ← إدارة ← التحقق من الملفات.";
        const string Gog = "GOG Galaxy: اختر اللعبة ← زر الإعدادات بجانب «تشغيل» ← إدارة التثبيت ← التحقق / الإصلاح.";
        const string Ubisoft = "Ubisoft Connect: الألعاب ← اختر اللعبة ← الخصائص ← التحقق من الملفات.";
        const string Rockstar = "Rockstar Games Launcher: الإعدادات ← اختر اللعبة من «ألعابي المثبّتة» ← التحقق من سلامة الملفات.";
        const string Ea = "EA app: المكتبة ← النقاط الثلاث على اللعبة ← إصلاح.";
        const string Xbox = "تطبيق Xbox: اضغط بالزر الأيمن على اللعبة ← إدارة ← الملفات ← التحقق والإصلاح.";

        public static void Show(IWin32Window owner, string gameDir)
        {
            string steps = Steps(gameDir);
            MessageBox.Show(owner,
                "لإرجاع ملفات اللعبة الأصلية اطلب من المنصة فحص ملفاتها، فتُعيد تنزيل ما تغيّر منها:\n\n" + steps,
                "طريقة إرجاع الملفات الأصلية", MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }

        // خطوات المنصة التي ينتمي إليها المجلد، أو كل المنصات باختصار
        static string Steps(string dir)
        {
            if (dir != null)
            {
                string d = dir.Replace('/', '\\');
                if (d.IndexOf(@"\steamapps\", StringComparison.OrdinalIgnoreCase) >= 0) return Steam;
                if (Under(d, GameLocator.EpicRoots())) return Epic;
                if (Under(d, GameLocator.LauncherRoots("gog"))) return Gog;
                if (Under(d, GameLocator.LauncherRoots("ubisoft"))) return Ubisoft;
                if (Under(d, GameLocator.LauncherRoots("rockstar"))) return Rockstar;
                if (Under(d, GameLocator.LauncherRoots("ea"))) return Ea;
                if (GameLocator.IsXbox(d)) return Xbox;
            }
            return string.Join("\n\n", new[] { Steam, Epic, Gog, Ubisoft, Rockstar, Ea, Xbox });
        }

        static bool Under(string dir, System.Collections.Generic.IEnumerable<string> roots)
        {
            foreach (string r in roots)
            {
                string root = (r ?? "").Replace('/', '\\').TrimEnd('\\');
                if (root.Length > 0 && (dir.Equals(root, StringComparison.OrdinalIgnoreCase)
                    || dir.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))) return true;
            }
            return false;
        }
    }
}
