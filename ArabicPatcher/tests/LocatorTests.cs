/*
 * Tests the settings parser and the code that finds the game folder. The locator can start from a
 * known path or a remembered one, move a picked folder up or down to the folder that holds the
 * marker and the listed files, test a folder against each variant, and walk root folders in a scan
 * that can be stopped. Every test builds its folders and settings through TestGame, so each run
 * has an Id of its own and Dispose cleans up after it. One test starts MainForm's private scan
 * through reflection and pumps the message loop while it waits on the form's private flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ArabicPatcher;
using Xunit;

public class LocatorTests
{
    /// <summary>
    /// Settings body shared by several tests: a marker file and two File entries, each a path
    /// followed by pipe-separated fields. The last test shows that a non-numeric third field makes
    /// Parse throw FormatException.
    /// </summary>
    const string Files = "Marker=StandInGame.exe\nFile=Data/strings.txt|a|132|b|187|f\nFile=Data/menu.txt|c|82|d|83|g\n";

    [Fact]
    public void Start_LoadsTheEmbeddedSettings()
    {
        GameConfig g = GameConfig.Load();
        Assert.Equal("Stand-in Game", g.Name);
        Assert.Equal(new[] { "StandInGame.exe" }, g.Processes);
        Assert.Contains("\n", g.DoneNote);
        Assert.Equal(2, g.Variants[0].Files.Count);
        Assert.Equal("strings.rev.gz", g.Variants[0].Files[0].RevRes);
        // This only checks that the forward resource named in the embedded settings can be opened;
        // the stream is disposed at once.
        using (GameConfig.OpenResource(g.Variants[0].Files[0].FwdRes)) { }
    }

    [Fact]
    public void Find_TakesAKnownPathThenTheRememberedFolder()
    {
        using (var t = new TestGame(true))
        {
            // KnownPath is the folder above the game folder, yet Find returns the game folder
            // itself.
            var cfg = t.Config("KnownPath=" + Path.GetDirectoryName(t.Dir) + "\n" + Files);
            Assert.Equal(t.Dir, GameLocator.Find(cfg));

            var moved = Path.Combine(Path.GetDirectoryName(t.Dir), "moved");
            // Once the folder has moved, and the settings give no KnownPath, Find has nothing to
            // go on. After Remember it returns the stored folder. TestGame.Dispose deletes the
            // stored path again.
            Directory.Move(t.Dir, moved);
            var cfg2 = t.Config(Files);
            Assert.Null(GameLocator.Find(cfg2));
            GameLocator.Remember(cfg2, moved);
            Assert.Equal(moved, GameLocator.Find(cfg2));
        }
    }

    [Fact]
    public void Normalize_CorrectsPicksAboveAndBelow_AndRefusesOthers()
    {
        using (var t = new TestGame())
        {
            string game = Path.Combine(t.Dir, "lib", "common", "Game");
            // The marker sits in the game root and the only listed file is two levels below it.
            // Normalize can then be tested from both sides.
            var cfg = t.Config("Marker=StandInGame.exe\nFile=bin/x64/data.txt|a|1|b|1|f\n");
            Directory.CreateDirectory(Path.Combine(game, "bin", "x64"));
            File.WriteAllText(Path.Combine(game, "StandInGame.exe"), "");
            File.WriteAllText(Path.Combine(game, "bin", "x64", "data.txt"), "");

            Assert.Equal(game, GameLocator.Normalize(cfg, game));
            Assert.Equal(game, GameLocator.Normalize(cfg, Path.Combine(game, "bin", "x64")));   // up two
            Assert.Equal(game, GameLocator.Normalize(cfg, Path.Combine(t.Dir, "lib")));         // down two
            // t.Dir is three levels above the game folder, which is one level too far, so
            // Normalize returns null.
            Assert.Null(GameLocator.Normalize(cfg, t.Dir));                                      // three below
            Assert.Null(GameLocator.Normalize(cfg, Path.GetTempPath() + "no-such-folder"));
            Assert.Null(GameLocator.Normalize(cfg, ""));
        }
    }

    [Fact]
    public void IsGameDir_NeedsEveryFileOfOneVariant()
    {
        using (var t = new TestGame(true))
        {
            Assert.True(GameLocator.IsGameDir(t.Config(Files), t.Dir));
            // The extra Marker line adds a file that does not exist to the only variant, so that
            // variant no longer matches.
            Assert.False(GameLocator.IsGameDir(t.Config(Files + "Marker=Missing.dll\n"), t.Dir));
            // an empty variant never matches, a later full one does
            Assert.False(GameLocator.IsGameDir(t.Config("Variant=empty\n"), t.Dir));
            // The Files lines attach to the last variant, "full", so the first variant stays empty
            // and the second one matches.
            Assert.True(GameLocator.IsGameDir(t.Config("Variant=empty\nVariant=full\n" + Files), t.Dir));
            Assert.False(GameLocator.IsGameDir(t.Config(Files), null));
        }
    }

    [Fact]
    public void DeepScan_WalksTheRootsAndStops()
    {
        using (var t = new TestGame())
        {
            // The game folder is two levels below the root. "Empty" is a sibling folder that holds
            // nothing.
            string root = t.Dir, game = Path.Combine(root, "Games", "Stand-in");
            Directory.CreateDirectory(Path.Combine(root, "Empty"));
            Directory.CreateDirectory(Path.Combine(game, "Data"));
            File.WriteAllText(Path.Combine(game, "StandInGame.exe"), "");
            File.WriteAllText(Path.Combine(game, "Data", "strings.txt"), "");
            File.WriteAllText(Path.Combine(game, "Data", "menu.txt"), "");
            var cfg = t.Config(Files);
            var steps = new List<double>();

            // While the scan is running, the progress callback gets only fractions below 1.
            Assert.Equal(game, GameLocator.DeepScan(cfg, () => false, (s, f) => steps.Add(f), new List<string> { root }));
            Assert.All(steps, f => Assert.True(f < 1));
            // A stop callback that returns true at once makes the scan give up with null.
            Assert.Null(GameLocator.DeepScan(cfg, () => true, (s, f) => { }, new List<string> { root }));
            Assert.Null(GameLocator.DeepScan(cfg, () => false, (s, f) => { }, new List<string> { Path.Combine(root, "Empty") }));
        }
    }

    [Fact]
    public void DeepScan_InTheWindow_LeavesNoStopButtonWhileTheFoundFolderIsChecked()
    {
        using (var t = new TestGame())
        {
            File.WriteAllText(t.Path_("StandInGame.exe"), "");
            Directory.CreateDirectory(t.Path_("Data"));
            // 64 << 20 is 67,108,864 bytes. The File line below gives this same number, and the
            // file is large enough that hashing it keeps the check running long enough to be seen.
            File.WriteAllBytes(t.Path_("Data/big.bin"), new byte[64 << 20]);       // hashed by the check
            using (var form = new MainForm(t.Config("KnownPath=" + t.Dir + "\nMarker=StandInGame.exe\nFile=Data/big.bin|a|" + (64 << 20) + "|b|1|f\n")))
            {
                Func<string, object> field = n => typeof(MainForm).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                typeof(MainForm).GetMethod("DoDeepScan", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                // The scan sets "scanning" to false when it ends. The check of the found folder
                // then keeps "busy" true with btnCheck disabled, so no stop button is offered
                // while the check runs.
                while ((bool)field("scanning")) { Application.DoEvents(); Thread.Sleep(1); }
                Assert.True((bool)field("busy"));
                Assert.False(((Control)field("btnCheck")).Enabled);
                // The loop waits for the check to finish before the form is disposed.
                while ((bool)field("busy")) { Application.DoEvents(); Thread.Sleep(1); }
            }
        }
    }

    [Fact]
    public void Parse_FillsEveryKind_AndRefusesBrokenLines()
    {
        // The input covers a comment line, a CRLF ending, an '=' inside a value, an escaped \n and
        // an OldAr line whose path differs in case from its File line. The lines before the first
        // Variant line go into a variant named "default".
        var g = GameConfig.Parse(
            "# comment\nId=x\r\nName=Game = One\nDoneNote=a\\nb\nFile=f.bin|o|10|a|12|fw\nOldAr=F.BIN|old|11\n" +
            "Variant=second\nAdd=m/x.txt|h|3|r|1\nAdd=m/y.txt|h|3|r\nRegion=e.bin|100|4|2|o|a|r|p, ,q\n" +
            "Append=d.dat|d.fat|5|of|af|3|bm|br|ff\nModsXml=mods.xml|Ar\nBannerlord=Mod||A, ,B|C\n");
        Assert.Equal("Game = One", g.Name);
        Assert.Equal("a\nb", g.DoneNote);
        Assert.Equal("default", g.Variants[0].Name);
        var f = g.Variants[0].Files[0];
        // This File line has six fields, so no reverse resource is set.
        Assert.Null(f.RevRes);
        Assert.Equal(new[] { "old" }, f.OldArMd5);
        Assert.Equal(new[] { 11L }, f.OldArSize);
        var v = g.Variants[1];
        // The Add line with the extra trailing field is marked Shared; the one without it is not.
        Assert.True(v.Adds[0].Shared);
        Assert.False(v.Adds[1].Shared);
        // The last Region field is split on commas, and the blank entry is dropped.
        Assert.Equal(new[] { "p", "q" }, v.Regions[0].OldArMd5);
        Assert.Null(v.Appends[0].FatRevRes);
        Assert.Equal("Ar", v.ModName);
        // The Bannerlord line leaves its second field empty, and BlLanguage comes out as "Arabic".
        Assert.Equal("Arabic", v.BlLanguage);
        Assert.Equal(new[] { "A", "B" }, v.BlRequire);

        // An OldAr line that comes before any File line throws InvalidOperationException; a File
        // line with too few fields throws IndexOutOfRangeException.
        Assert.Throws<InvalidOperationException>(() => GameConfig.Parse("Id=x\nOldAr=a|b|1\n"));
        Assert.Throws<IndexOutOfRangeException>(() => GameConfig.Parse("File=a|b|1"));
        Assert.Throws<FormatException>(() => GameConfig.Parse("File=a|b|x|c|1|f"));
    }
}
