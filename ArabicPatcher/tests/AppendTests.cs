using System;
using System.IO;
using ArabicPatcher;
using Xunit;

public class AppendTests
{
    // the table files that fat.fwd.gz and fat.rev.gz were made from, and the data file's content
    const string FatOrig = "FAT1 entries=2\nmenu.txt@0+10\nhelp.txt@10+12\n";
    const string FatAr = "FAT1 entries=3\nmenu.txt@0+10\nhelp.txt@10+12\nar.txt@22+16\n";
    const string Dat = "menu data!help text!!!", Main = "header ENGLISH trailer";

    static string Body(bool append)
    {
        string shipped;
        using (var r = new StreamReader(GameConfig.OpenResource("game.ini"))) shipped = r.ReadToEnd().Replace("Id=StandInGame", "");
        string blob = TestGame.Md5(TestGame.Resource("blob.bin"));
        return shipped
            + "Inplace=Data/main.bin|" + Main.Length + "|7|7|" + TestGame.Md5("ENGLISH") + "|" + TestGame.Md5("ARABIC!") + "|region.bin\n"
            + (append ? "Append=Data/pack.dat|Data/pack.fat|" + Dat.Length + "|" + TestGame.Md5(FatOrig) + "|" + TestGame.Md5(FatAr)
                        + "|16|" + blob + "|blob.bin|fat.fwd.gz|fat.rev.gz\n" : "");
    }

    static TestGame Game()
    {
        var t = new TestGame(true);
        t.Write("Data/pack.dat", Dat); t.Write("Data/pack.fat", FatOrig); t.Write("Data/main.bin", Main);
        return t;
    }

    [Fact]
    public void AppendAndInplace_InstallThenRestore()
    {
        using (var t = Game())
        {
            var e = t.Engine(Body(true));
            Assert.Equal(GameState.Original, e.Check(TestGame.P));
            e.Install(TestGame.P);
            Assert.Equal(Dat + "arabic blob data", File.ReadAllText(t.Path_("Data/pack.dat")));
            Assert.Equal(FatAr, File.ReadAllText(t.Path_("Data/pack.fat")));
            Assert.Equal("header ARABIC! trailer", File.ReadAllText(t.Path_("Data/main.bin")));
            Assert.Equal(GameState.Arabic, e.Check(TestGame.P));
            e.Restore(TestGame.P);
            Assert.Equal(Dat, File.ReadAllText(t.Path_("Data/pack.dat")));
            Assert.Equal(FatOrig, File.ReadAllText(t.Path_("Data/pack.fat")));
            Assert.Equal(Main, File.ReadAllText(t.Path_("Data/main.bin")));
            Assert.Equal(GameState.Original, e.Check(TestGame.P));
        }
    }

    [Fact]
    public void PendingAppend_IsAnUpdate_AndRestoresThroughTheReverseDelta()
    {
        using (var t = Game())
        {
            t.Engine(Body(false)).Install(TestGame.P);
            var e = t.Engine(Body(true));
            Assert.Equal(GameState.Update, e.Check(TestGame.P));
            Assert.True(e.AppendPending);
            e.Install(TestGame.P);
            Assert.Equal(GameState.Arabic, e.Check(TestGame.P));

            Directory.Delete(Path.Combine(t.DataDir, "backup", "default", "append"), true);
            e.Restore(TestGame.P);
            Assert.Equal(FatOrig, File.ReadAllText(t.Path_("Data/pack.fat")));
            Assert.Equal(Dat, File.ReadAllText(t.Path_("Data/pack.dat")));
        }
    }

    [Fact]
    public void TranslatedAppendOnOriginalFiles_IsMixed()
    {
        using (var t = Game())
        {
            t.Write("Data/pack.dat", Dat + "arabic blob data"); t.Write("Data/pack.fat", FatAr);
            Assert.Equal(GameState.Mixed, t.Engine(Body(true)).Check(TestGame.P));
            t.Write("Data/pack.dat", Dat + "other blob data!");
            Assert.Equal(GameState.Original, t.Engine(Body(true)).Check(TestGame.P));
        }
    }
}
