/*
 * Gives each ArabicPatcher test its own temporary game folder. It can fill that folder from the
 * repository's stubs, build settings and a PatchEngine bound to the folder, and hash files and
 * strings the same way the tests compare them. It also reads the embedded resources. The folder,
 * the data folder and the registry key all use the same random Id, so tests do not share state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ArabicPatcher;
using Microsoft.Win32;

// A game folder of the test's own, with its own game Id; Dispose removes the folder, the engine's
// data folder and the remembered path.
sealed class TestGame : IDisposable
{
    /// <summary>
    /// The Id is the first 12 hex characters of a new Guid, so every instance gets a different temp
    /// folder, data folder and registry key.
    /// </summary>
    public readonly string Id = "Test" + Guid.NewGuid().ToString("N").Substring(0, 12);
    public readonly string Dir;
    /// <summary>
    /// A progress callback that ignores every report, for engine calls whose progress the tests do
    /// not check.
    /// </summary>
    public static readonly StepProgress P = (s, f) => { };

    public TestGame(bool copyStub = false)
    {
        // The game folder sits one level below a folder named after the Id, and Dispose deletes
        // that parent folder.
        Dir = Path.Combine(Path.GetTempPath(), Id, "game");
        Directory.CreateDirectory(Dir);
        if (copyStub) CopyDir(Stub("game"), Dir);
    }

    // a folder of the repository's stubs/
    public static string Stub(string name)
    {
        // Walks up from the test binaries' folder until it finds one that contains stubs/<name>.
        // It throws if no folder up to the root has it.
        for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs", name))) return Path.Combine(d.FullName, "stubs", name);
        throw new DirectoryNotFoundException("stubs/" + name);
    }

    static void CopyDir(string from, string to)
    {
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // The relative path is cut just past "from" and its separator, so "from" must not end
            // in a separator.
            string dst = Path.Combine(to, f.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(f, dst);
        }
    }

    public string Path_(string rel) { return Path.Combine(Dir, rel); }
    public string Write(string rel, string text) { string p = Path_(rel); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); return p; }
    /// <summary>
    /// Uses the engine's own Md5, so the hashes match the way the engine hashes game files.
    /// </summary>
    public string Md5Of(string rel) { return PatchEngine.Md5(Path_(rel), null); }
    /// <summary>
    /// The hex has no dashes and is in lowercase, the same form as the hash constants in the tests.
    /// </summary>
    public static string Md5(byte[] b) { using (var m = MD5.Create()) return BitConverter.ToString(m.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
    public static string Md5(string s) { return Md5(Encoding.UTF8.GetBytes(s)); }
    public static byte[] Resource(string name) { using (var s = GameConfig.OpenResource(name)) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }

    /// <summary>
    /// Every settings text is prefixed with this instance's Id and a name before the test's body.
    /// </summary>
    public GameConfig Config(string body) { return GameConfig.Parse("Id=" + Id + "\nName=Test\n" + body); }
    public PatchEngine Engine(string body) { return new PatchEngine(Config(body)) { GameDir = Dir }; }
    public string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObnoLio", Id); } }

    public void Dispose()
    {
        // Each cleanup step has its own try, so one failure does not skip the rest.
        // DeleteSubKeyTree with false does not throw when the key is absent.
        try { Directory.Delete(Path.GetDirectoryName(Dir), true); } catch { }
        try { if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\ObnoLio\" + Id, false); } catch { }
    }
}
