using System;
using System.IO;
using ArabicPatcher;
using Xunit;

public class WholeFileTests
{
    /// <summary>
    /// Read once per test run. TestGame.Config then adds each test's own Id in front of it.
    /// </summary>
    static readonly string Shipped = ShippedBody();
    const string StringsOrig = "fbcce03e62e5f2c2bae30d41f7093f94", StringsAr = "af57604cfdcbf75d60b4a43697ba00f3";
    const string MenuOrig = "3dca37e038fb5bac8c68344701531add", MenuAr = "f8b52a42e995a18dd096a5871da24b1d";

    // the shipped stand-in settings without their Id, so each test runs under an Id of its own
    static string ShippedBody()
    {
        // Removing the shipped Id leaves only the Id that TestGame.Config puts in front, so each
        // test works under a data folder and registry key of its own.
        using (var r = new StreamReader(GameConfig.OpenResource("game.ini")))
            return r.ReadToEnd().Replace("Id=StandInGame", "");
    }

    [Fact]
    public void InstallThenRestore_FromTheBackup()
    {
        using (var t = new TestGame(true))
        {
            var e = t.Engine(Shipped);
            // The fresh stub copy reads as Original, and Install makes a backup that Restore then
            // uses.
            Assert.Equal(GameState.Original, e.Check(TestGame.P));
            e.Install(TestGame.P);
            Assert.Equal(StringsAr, t.Md5Of("Data/strings.txt"));
            Assert.Equal(MenuAr, t.Md5Of("Data/menu.txt"));
            Assert.Equal(GameState.Arabic, e.Check(TestGame.P));
            Assert.True(e.HasBackup());
            e.Restore(TestGame.P);
            Assert.Equal(StringsOrig, t.Md5Of("Data/strings.txt"));
            Assert.Equal(MenuOrig, t.Md5Of("Data/menu.txt"));
            Assert.Equal(GameState.Original, e.Check(TestGame.P));
        }
    }

    [Fact]
    public void Restore_WithoutBackup_UsesTheReverseDelta_OrAsksForTheLauncher()
    {
        using (var t = new TestGame(true))
        {
            var e = t.Engine(Shipped);
            e.Install(TestGame.P);
            // With the backup gone, Restore has to rebuild the original files from the reverse
            // deltas.
            Directory.Delete(Path.Combine(t.DataDir, "backup"), true);
            e.Restore(TestGame.P);
            Assert.Equal(StringsOrig, t.Md5Of("Data/strings.txt"));
            Assert.Equal(MenuOrig, t.Md5Of("Data/menu.txt"));

            e.Install(TestGame.P);
            Directory.Delete(Path.Combine(t.DataDir, "backup"), true);
            var noRev = t.Engine(Shipped.Replace("|strings.rev.gz", ""));
            var err = Assert.Throws<UserError>(() => noRev.Restore(TestGame.P));
            Assert.True(err.LauncherHelp);
            Assert.Equal(StringsAr, t.Md5Of("Data/strings.txt"));
        }
    }

    [Fact]
    public void Check_TellsMixedMismatchAndUpdate()
    {
        using (var t = new TestGame(true))
        {
            // With only menu.txt replaced by the Arabic stub, one file is original and the other
            // translated, so the state is Mixed.
            File.Copy(Path.Combine(TestGame.Stub("game-ar"), "Data", "menu.txt"), t.Path_("Data/menu.txt"), true);
            Assert.Equal(GameState.Mixed, t.Engine(Shipped).Check(TestGame.P));

            // Content that matches neither known hash gives Mismatch, and Install refuses to run
            // on it.
            t.Write("Data/strings.txt", "patched by someone else");
            Assert.Equal(GameState.Mismatch, t.Engine(Shipped).Check(TestGame.P));
            Assert.Throws<UserError>(() => t.Engine(Shipped).Install(TestGame.P));

            // an older translation listed by OldAr wins over everything else
            string old = File.ReadAllText(t.Path_("Data/strings.txt"));
            // The OldAr line carries the MD5 and length of the current content, so Check reports
            // Update.
            var withOld = Shipped + "OldAr=Data/strings.txt|" + TestGame.Md5(old) + "|" + old.Length + "\n";
            Assert.Equal(GameState.Update, t.Engine(withOld).Check(TestGame.P));
            // A folder that does not exist gives NotFound.
            Assert.Equal(GameState.NotFound, new PatchEngine(t.Config(Shipped)) { GameDir = t.Dir + "-none" }.Check(TestGame.P));
        }
    }

    [Fact]
    public void Update_FromAnOlderTranslation_NeedsTheBackup()
    {
        using (var t = new TestGame(true))
        {
            t.Engine(Shipped).Install(TestGame.P);
            string old = "Stand-in game text table (Arabic, first release).\n";
            t.Write("Data/strings.txt", old);
            var e = t.Engine(Shipped + "OldAr=Data/strings.txt|" + TestGame.Md5(old) + "|" + old.Length + "\n");
            Assert.Equal(GameState.Update, e.Check(TestGame.P));
            e.Install(TestGame.P);
            Assert.Equal(StringsAr, t.Md5Of("Data/strings.txt"));

            t.Write("Data/strings.txt", old);
            Directory.Delete(Path.Combine(t.DataDir, "backup"), true);
            // With no backup, updating from the older translation throws a UserError whose
            // LauncherHelp is set.
            Assert.True(Assert.Throws<UserError>(() => e.Install(TestGame.P)).LauncherHelp);
        }
    }
}
