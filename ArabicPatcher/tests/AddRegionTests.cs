using System;
using System.Diagnostics;
using System.IO;
using ArabicPatcher;
using Xunit;

public class AddRegionTests
{
    static readonly string Mod = TestGame.Md5(TestGame.Resource("mod.txt")), Shared = TestGame.Md5(TestGame.Resource("shared.txt"));
    const string Main = "header ENGLISH trailer";
    static readonly string Region = "Region=Data/main.bin|22|7|7|" + TestGame.Md5("ENGLISH") + "|" + TestGame.Md5("ARABIC!") + "|region.bin\n";
    const string ModsOrig = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<ModsManager>\r\n  <Mods>\r\n    <Mod folder=\"Other\">\r\n      <Name>Other</Name>\r\n    </Mod>\r\n  </Mods>\r\n  <LoadOrder>\r\n    <Mod>Other</Mod>\r\n  </LoadOrder>\r\n</ModsManager>\r\n";

    static string AddBody(string mods = "ModsXml=mods.xml|Arabic\n")
    {
        return "Marker=StandInGame.exe\nAdd=Mods/Arabic/mod.txt|" + Mod + "|12|mod.txt\nAdd=Loader/shared.txt|" + Shared + "|14|shared.txt|1\n" + mods;
    }

    [Fact]
    public void AddMode_InstallThenRestore()
    {
        using (var t = new TestGame(true))
        {
            var e = t.Engine(AddBody());
            Assert.Equal(GameState.Original, e.Check(TestGame.P));
            e.Install(TestGame.P);
            Assert.Equal(Mod, t.Md5Of("Mods/Arabic/mod.txt"));
            Assert.Equal(Shared, t.Md5Of("Loader/shared.txt"));
            Assert.Contains("<Mod>Arabic</Mod>", File.ReadAllText(t.Path_("mods.xml")));
            Assert.Equal(GameState.Arabic, e.Check(TestGame.P));
            e.Restore(TestGame.P);
            Assert.False(Directory.Exists(t.Path_("Mods")));
            Assert.False(File.Exists(t.Path_("Loader/shared.txt")));
            Assert.False(File.Exists(t.Path_("mods.xml")));
            Assert.Equal(GameState.Original, e.Check(TestGame.P));
        }
    }

    [Fact]
    public void AddMode_KeepsWhatWasThere_AndCleansAnEditedModsList()
    {
        using (var t = new TestGame(true))
        {
            t.Write("Loader/shared.txt", "their loader");
            t.Write("mods.xml", ModsOrig);
            var e = t.Engine(AddBody());
            e.Install(TestGame.P);
            Assert.Equal("their loader", File.ReadAllText(t.Path_("Loader/shared.txt")));
            string edited = File.ReadAllText(t.Path_("mods.xml"));
            Assert.Contains("<Mod folder=\"Arabic\">", edited);
            Assert.Contains("<Mod>Arabic</Mod>", edited);
            e.Install(TestGame.P);
            Assert.Equal(edited, File.ReadAllText(t.Path_("mods.xml")));
            e.Restore(TestGame.P);
            Assert.Equal("their loader", File.ReadAllText(t.Path_("Loader/shared.txt")));
            Assert.Equal(ModsOrig, File.ReadAllText(t.Path_("mods.xml")));
        }
    }

    [Fact]
    public void AddMode_Bannerlord_EnablesTheModuleAndLanguage_AndUndoesIt()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Mount and Blade II Bannerlord", "Configs");
        string launcher = Path.Combine(dir, "LauncherData.xml"), lang = Path.Combine(dir, "BannerlordConfig.txt");
        bool had = Directory.Exists(dir);
        string[] kept = { File.Exists(launcher) ? File.ReadAllText(launcher) : null, File.Exists(lang) ? File.ReadAllText(lang) : null };
        string orig = "<UserData>\r\n  <SingleplayerData>\r\n    <ModDatas>\r\n"
            + "      <UserModData>\r\n        <Id>Native</Id>\r\n        <LastKnownVersion>v1.2.0</LastKnownVersion>\r\n        <IsSelected>false</IsSelected>\r\n      </UserModData>\r\n"
            + "      <UserModData>\r\n        <Id>OtherLang</Id>\r\n        <LastKnownVersion>v1.0.0</LastKnownVersion>\r\n        <IsSelected>true</IsSelected>\r\n      </UserModData>\r\n"
            + "    </ModDatas>\r\n  </SingleplayerData>\r\n</UserData>\r\n";
        try
        {
            using (var t = new TestGame(true))
            {
                if (File.Exists(launcher)) File.Delete(launcher);
                var e = t.Engine("Marker=StandInGame.exe\nAdd=Modules/ArabicMod/SubModule.xml|" + Mod + "|12|mod.txt\nBannerlord=ArabicMod|Arabic|Native,Sandbox|OtherLang\n");
                Assert.Throws<UserError>(() => e.Install(TestGame.P));
                Assert.False(File.Exists(t.Path_("Modules/ArabicMod/SubModule.xml")));

                Directory.CreateDirectory(dir);
                File.WriteAllText(launcher, orig);
                File.WriteAllText(lang, "Language=English\nSound=1\n");
                e.Install(TestGame.P);
                string on = File.ReadAllText(launcher);
                Assert.Contains("<Id>Sandbox</Id>", on);
                Assert.True(on.IndexOf("<Id>ArabicMod</Id>") > on.IndexOf("<Id>OtherLang</Id>"));
                Assert.Contains("Language=Arabic", File.ReadAllText(lang));
                Assert.Equal(GameState.Arabic, e.Check(TestGame.P));
                File.WriteAllText(lang, "Language=English\nSound=1\n");
                Assert.Equal(GameState.Update, e.Check(TestGame.P));
                e.Install(TestGame.P);

                e.Restore(TestGame.P);
                Assert.Equal(orig, File.ReadAllText(launcher));
                Assert.Equal("Language=English\nSound=1\n", File.ReadAllText(lang).Replace("\r\n", "\n"));
                Assert.Equal(GameState.Original, e.Check(TestGame.P));
            }
        }
        finally
        {
            if (kept[0] != null) File.WriteAllText(launcher, kept[0]); else if (File.Exists(launcher)) File.Delete(launcher);
            if (kept[1] != null) File.WriteAllText(lang, kept[1]); else if (File.Exists(lang)) File.Delete(lang);
            if (!had && Directory.Exists(dir)) Directory.Delete(Path.GetDirectoryName(dir), true);
        }
    }

    [Fact]
    public void RegionMode_InstallThenRestore()
    {
        using (var t = new TestGame(true))
        {
            t.Write("Data/main.bin", Main);
            var e = t.Engine("Marker=StandInGame.exe\n" + Region + "Add=Data/extra.txt|" + Mod + "|12|mod.txt\n");
            Assert.Equal(GameState.Original, e.Check(TestGame.P));
            e.Install(TestGame.P);
            Assert.Equal("header ARABIC! trailer", File.ReadAllText(t.Path_("Data/main.bin")));
            Assert.Equal(Mod, t.Md5Of("Data/extra.txt"));
            Assert.Equal(GameState.Arabic, e.Check(TestGame.P));
            e.Restore(TestGame.P);
            Assert.Equal(Main, File.ReadAllText(t.Path_("Data/main.bin")));
            Assert.False(File.Exists(t.Path_("Data/extra.txt")));
            Assert.Equal(GameState.Original, e.Check(TestGame.P));
        }
    }

    [Fact]
    public void RegionMode_NamesMissingBackups_AndRefusesUnknownBytes()
    {
        using (var t = new TestGame(true))
        {
            t.Write("Data/main.bin", Main);
            var e = t.Engine("Marker=StandInGame.exe\n" + Region + "Add=Data/extra.txt|" + Mod + "|12|mod.txt\n");
            e.Install(TestGame.P);
            Directory.Delete(Path.Combine(t.DataDir, "backup", "regions"), true);
            Assert.True(Assert.Throws<UserError>(() => e.Restore(TestGame.P)).LauncherHelp);
            Assert.False(File.Exists(t.Path_("Data/extra.txt")));
            Assert.Equal("header ARABIC! trailer", File.ReadAllText(t.Path_("Data/main.bin")));
            Assert.Equal(GameState.Mixed, e.Check(TestGame.P));

            t.Write("Data/main.bin", "header GERMANY trailer");
            Assert.Equal(GameState.Mismatch, e.Check(TestGame.P));
            Assert.False(e.OursPresent);
            Assert.Throws<UserError>(() => e.Install(TestGame.P));
            Assert.Equal("header GERMANY trailer", File.ReadAllText(t.Path_("Data/main.bin")));
        }
    }

    [Fact]
    public void Refusals_RunningGame_NoSpace_DamagedData()
    {
        using (var t = new TestGame(true))
        {
            t.Write("Data/main.bin", Main);
            var running = t.Engine("Process=" + Process.GetCurrentProcess().ProcessName + ".exe\n" + AddBody());
            Assert.NotNull(running.RunningProcess());
            Assert.Throws<UserError>(() => running.Install(TestGame.P));
            Assert.Throws<UserError>(() => running.Restore(TestGame.P));
            Assert.False(File.Exists(t.Path_("Mods/Arabic/mod.txt")));

            var huge = t.Engine("Marker=StandInGame.exe\nFile=Data/menu.txt|" + t.Md5Of("Data/menu.txt") + "|82|x|" + (1L << 55) + "|menu.fwd.gz\n");
            Assert.Contains("مساحة", Assert.Throws<UserError>(() => huge.Install(TestGame.P)).Message);

            Assert.Throws<UserError>(() => t.Engine(AddBody().Replace(Mod, Shared)).Install(TestGame.P));
            Assert.False(File.Exists(t.Path_("Mods/Arabic/mod.txt")));
            Assert.Throws<UserError>(() => t.Engine("Marker=StandInGame.exe\n" + Region.Replace("region.bin", "blob.bin")).Install(TestGame.P));
            Assert.Equal(Main, File.ReadAllText(t.Path_("Data/main.bin")));
        }
    }
}
