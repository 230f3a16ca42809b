/*
 * Installs and removes a translation by changing game files under GameDir, in one of three modes
 * picked from the first variant's configuration. Region mode (Regions listed) overwrites byte
 * ranges in place. Add mode (Adds listed) copies new files and registers a module. Otherwise whole
 * files are rebuilt from embedded deltas, with optional appended data and in-place byte patches.
 * Check classifies the game and sets Active, and Install and Restore dispatch the same way. Every
 * change is first written to a temp file or backup, checked by MD5, and only then moved over the
 * live file. Backups, the log and the manifest of added items live in a per-game data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ArabicPatcher {

public class PatchEngine {
  private readonly GameConfig cfg;
  /// <summary>
  /// Root of the game install that every relative path is joined to. It must be set before Check,
  /// Install or Restore; HasBackup() returns false while it is null.
  /// </summary>
  public string GameDir;
  /// <summary>
  /// Starts as the first variant and is reassigned by Detect, AddCheck, RegionCheck and the add and
  /// region operations. BackupPath and AppendBackup read its Name, so backups are kept apart per
  /// variant.
  /// </summary>
  public Variant Active; //variant being applied or removed
  /// <summary>
  /// Set only by Check: true when any append pair of the active variant is still in its original
  /// state.
  /// </summary>
  public bool AppendPending;
  /// <summary>
  /// Set only by RegionCheck: true when any region holds translated or older-translated bytes, or
  /// any non-shared added file exists.
  /// </summary>
  public bool OursPresent;

  /// <summary>
  /// Takes the first variant as the starting Active, so the configuration must list at least one
  /// variant.
  /// </summary>
  public PatchEngine(GameConfig c) { cfg = c; Active = c.Variants[0]; }

  /// <summary>
  /// Builds a per-game folder under the machine-wide application data folder and creates it on
  /// every call; CreateDirectory does nothing when the folder already exists.
  /// </summary>
  public static string DataDir(GameConfig c) {
    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObnoLio", c.Id);
    Directory.CreateDirectory(dir);
    return dir;
  }
  /// <summary>
  /// Backups mirror the game's layout under backup/&lt;variant name&gt;/, so two variants that
  /// patch the same relative path keep separate originals.
  /// </summary>
  private string BackupPath(Variant v, PatchFile f) { return Path.Combine(DataDir(cfg), "backup", v.Name, f.RelPath); }

  /// <summary>
  /// Every error is swallowed so that logging can never interrupt an install or restore. Times are
  /// local time.
  /// </summary>
  public void Log(string msg) {
    try { File.AppendAllText(Path.Combine(DataDir(cfg), "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8); } catch { }
  }

  /// <summary>
  /// Returns the first configured process name that has a running instance, or null. The extension
  /// is stripped because GetProcessesByName matches names without it. The handles are disposed at
  /// once since only the count matters.
  /// </summary>
  public string RunningProcess() {
    foreach (var name in cfg.Processes) {
      var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name));
      foreach (var p in procs) p.Dispose();
      if (procs.Length > 0) return name;
    }
    return null;
  }

  /// <summary>
  /// Hashes in 1 MiB chunks and reports each chunk's byte count to onBytes, so callers can drive
  /// progress while large files are read. FileShare.ReadWrite lets the read proceed when another
  /// process has the file open for writing. The result is 32 lowercase hex digits, the same form as
  /// the configured hashes.
  /// </summary>
  public static string Md5(string path, Action<long> onBytes) {
    using (var md5 = MD5.Create())
    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20)) {
      var buf = new byte[1 << 20];
      int n;
      while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
        md5.TransformBlock(buf, 0, n, null, 0);
        if (onBytes != null) onBytes(n);
      }
      md5.TransformFinalBlock(buf, 0, 0);
      return BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
    }
  }

  /// <summary>
  /// Cheap filter applied before hashing. For example, with OrigSize 1000, ArSize 1200 and no older
  /// sizes, a file of length 1100 can match no known hash, so it is classed as state 0 without
  /// being read.
  /// </summary>
  private static bool SizeKnown(PatchFile f, long len) { return len == f.OrigSize || len == f.ArSize || f.OldArSize.Contains(len); }

  /// <summary>
  /// A variant counts only when all of its files exist; Detect skips any variant with a missing
  /// file.
  /// </summary>
  private bool VariantPresent(Variant v) {
    foreach (var f in v.Files) if (!File.Exists(Path.Combine(GameDir, f.RelPath))) return false;
    return true;
  }

  //per-file state: 1 original, 2 translated, 3 an older translation, 0 anything else (game updated)
  private int[] FileStates(Variant v, Dictionary<string, string> cache, StepProgress p, string step, double from, double to, ref long done, long total) {
    // Works out each file's state by size first and then by hash. Hashes are cached by full path,
    // so a file listed by several variants is read once. Progress maps the bytes hashed so far
    // into the range from..to. For example, with from 0, to 0.12 and total 500 MB, 250 MB hashed
    // reports 0.06. Math.Max(1, total) keeps a zero total from dividing by zero.
    var states = new int[v.Files.Count];
    for (int i = 0; i < v.Files.Count; i++) {
      var f = v.Files[i];
      var path = Path.Combine(GameDir, f.RelPath);
      long len = new FileInfo(path).Length;
      if (!SizeKnown(f, len)) { states[i] = 0; continue; } //unknown size: no need to hash it
      string md5;
      if (!cache.TryGetValue(path, out md5)) {
        // A lambda cannot capture a ref parameter, so the running count goes through the local
        // counted and is written back to done after the file is hashed.
        long counted = done;
        md5 = Md5(path, n => { counted += n; if (p != null) p(step, from + (to - from) * Math.Min(1.0, (double)counted / Math.Max(1, total))); });
        done = counted;
        cache[path] = md5;
        Log("check " + f.RelPath + " = " + md5);
      }
      // The checks run in order: original, then current translation, then any older translation. A
      // hash that matches none of them gives 0.
      states[i] = md5 == f.OrigMd5 ? 1 : md5 == f.ArMd5 ? 2 : f.OldArMd5.Contains(md5) ? 3 : 0;
    }
    return states;
  }

  //figures out which version is installed (or half-installed) and leaves it in Active
  //returns the per-file states of that version, or null when no variant fits
  private int[] Detect(StepProgress p, double from, double to) {
    // Paths are compared case-insensitively to match Windows file names. The cache is shared by
    // every variant tried below.
    var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Adds up only the files that will actually be hashed (known size and not yet counted through
    // seen), so the progress bar reaches `to` when hashing ends.
    long total = 0, done = 0;
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var v in cfg.Variants) if (VariantPresent(v))
      foreach (var f in v.Files) {
        string path = Path.Combine(GameDir, f.RelPath);
        long len = new FileInfo(path).Length;
        if (SizeKnown(f, len) && seen.Add(path)) total += len;
      }
    // Variants are tried in configured order. The first present variant with no unknown file
    // (state 0) wins, and its states are returned.
    Variant first = null;
    foreach (var v in cfg.Variants) {
      if (!VariantPresent(v)) continue;
      if (first == null) first = v;
      var states = FileStates(v, cache, p, "جارٍ فحص ملفات اللعبة…", from, to, ref done, total);
      bool allOurs = true;
      foreach (var s in states) if (s == 0) allOurs = false;
      if (allOurs) { Active = v; Log("variant " + v.Name); return states; }
    }
    // When no variant fits, Active falls back to the first present variant, or to the first
    // variant of all. It is then moved to the first present variant that has a full set of
    // backups, so HasBackup() and Check's later steps work on that one.
    Active = first ?? cfg.Variants[0];
    foreach (var v in cfg.Variants) if (VariantPresent(v) && HasBackup(v)) { Active = v; break; }
    return null;
  }

  /// <summary>
  /// The order of checks matters. A missing game and a store-protected copy are reported before
  /// anything is hashed. Region mode is tested before add mode, so a variant that lists both
  /// regions and adds is handled by the region code, which runs the add steps itself.
  /// </summary>
  public GameState Check(StepProgress p) {
    if (!GameLocator.IsGameDir(cfg, GameDir)) return GameState.NotFound;
    if (GameLocator.IsStoreProtected(GameDir)) return GameState.StoreProtected;
    if (RegionMode) return RegionCheck();
    if (AddMode) return AddCheck();
    var states = Detect(p, 0, 1);
    if (states == null) return GameState.Mismatch;
    bool allOurs = true, allOrig = true, someUpdated = false;
    foreach (int s in states) {
      if (s != 1) allOrig = false;
      if (s != 2) allOurs = false;
      if (s == 3) someUpdated = true;
    }
    // Reset on every call so that a stale value from an earlier check cannot survive. An append
    // pair with missing files (-1) or with unrecognised files (0) counts neither as pending nor as
    // ours.
    AppendPending = false;
    bool anyAppendOurs = false;
    foreach (var a in Active.Appends) {
      int s = AppendState(a);
      if (s == 1) AppendPending = true;
      if (s == 2) anyAppendOurs = true;
    }
    //in-place patches may live in files the main scan skips
    bool ipPending = false, ipOurs = false;
    // Region states 1 and 3 both mean the bytes still need writing. State 0 is ignored here and
    // later logged and skipped by InplaceInstall.
    foreach (var r in Active.Inplace) {
      int s = RegionState(r);
      if (s == 1 || s == 3) ipPending = true;
      if (s == 2) ipOurs = true;
    }
    // Precedence example: if any file holds an older translation the result is Update, even when
    // the other files are original. All files original but an append already translated gives
    // Mixed. All files translated with an append still original gives Update.
    if (someUpdated) return GameState.Update;
    if (allOrig) return (anyAppendOurs || ipOurs) ? GameState.Mixed : GameState.Original;
    if (allOurs) return (!AppendPending && !ipPending) ? GameState.Arabic : GameState.Update;
    return GameState.Mixed;
  }

  /// <summary>
  /// Checks only that every backup file exists; its size and hash are tested later, when a backup
  /// is used.
  /// </summary>
  private bool HasBackup(Variant v) {
    foreach (var f in v.Files) if (!File.Exists(BackupPath(v, f))) return false;
    return true;
  }
  public bool HasBackup() { return GameDir != null && HasBackup(Active); }

  /// <summary>
  /// Called at the start of each operation and again just before live files are swapped, because
  /// the game can be started during the long hashing and delta steps.
  /// </summary>
  private void EnsureNotRunning() {
    if (RunningProcess() != null) throw new UserError("اللعبة مفتوحة الآن. أغلق اللعبة ثم حاول مرة أخرى.", false);
  }

  /// <summary>
  /// Requires 50 MiB of headroom above the estimate. For example, need = 300 MiB requires 350 MiB
  /// free, and the message shows need &gt;&gt; 20, that is 300. Any failure other than the
  /// UserError, such as a path with no drive, is swallowed and the check is skipped.
  /// </summary>
  private static void CheckSpace(string path, long need) {
    try {
      var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
      if (d.AvailableFreeSpace < need + (50L << 20)) throw new UserError("لا توجد مساحة كافية على القرص " + d.Name + "\nالمطلوب تقريباً " + (need >> 20) + " ميغابايت.", false);
    } catch (UserError) { throw; } catch { }
  }

  //move only, keeping the file's original timestamps
  private static void ReplaceFile(string tmp, string target) {
    // The timestamps are read before the delete so that the replaced file keeps its old dates. The
    // read-only flag is cleared because File.Delete fails on read-only files. The target is
    // deleted first because File.Move in .NET Framework does not overwrite an existing file.
    DateTime? last = null, created = null;
    if (File.Exists(target)) {
      try { last = File.GetLastWriteTimeUtc(target); created = File.GetCreationTimeUtc(target); } catch { }
      var attr = File.GetAttributes(target);
      if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(target, attr & ~FileAttributes.ReadOnly);
      File.Delete(target);
    }
    File.Move(tmp, target);
    try { if (created != null) File.SetCreationTimeUtc(target, created.Value); if (last != null) File.SetLastWriteTimeUtc(target, last.Value); } catch { }
  }

  /// <summary>
  /// Creates the destination folder and overwrites any file already at dst, reporting each chunk's
  /// byte count to onBytes.
  /// </summary>
  private static void Copy(string src, string dst, Action<long> onBytes) {
    Directory.CreateDirectory(Path.GetDirectoryName(dst));
    using (var sin = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
    using (var sout = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) {
      var buf = new byte[1 << 20]; int n;
      while ((n = sin.Read(buf, 0, buf.Length)) > 0) { sout.Write(buf, 0, n); if (onBytes != null) onBytes(n); }
    }
  }

  //embedded VCDIFF delta, decompressed while it is read from the package
  private static void ApplyDelta(string res, string source, string dest, long size, Action<long> onBytes) {
    // The resource is gunzipped as it is read and handed to VcdiffDecoder.Apply together with the
    // source path, the destination path and the expected size. The first value of its progress
    // callback goes to onBytes, which is called without a null check, so callers must pass a
    // delegate.
    using (var raw = GameConfig.OpenResource(res))
    using (var gz = new GZipStream(raw, CompressionMode.Decompress))
    using (var d = new BufferedStream(gz, 1 << 16))
      VcdiffDecoder.Apply(source, d, dest, size, (w, t) => onBytes(w));
  }

  /// <summary>
  /// Whole-file flow: detect the variant, check the disk space, confirm the backups of
  /// older-translated files, back up the original files, build every translated file as a temp,
  /// verify all temps, and only then swap them in. Appends and in-place patches follow.
  /// </summary>
  public void Install(StepProgress p) {
    EnsureNotRunning();
    if (RegionMode) { RegionInstall(p); return; }
    if (AddMode) { AddInstall(p); return; }
    if (GameLocator.IsStoreProtected(GameDir)) throw new UserError("هذه النسخة من متجر مايكروسوفت محمية ولا تسمح بتعديل ملفاتها.", false);

    //which version is this game: one already ours means repairing or upgrading from backup
    var states = Detect(p, 0, 0.12);
    if (states == null) throw new UserError("ملفات اللعبة لا تطابق هذا التعريب، ربما بسبب تحديث للعبة.\nتابع موقعنا للحصول على نسخة محدّثة من التعريب.", false);
    var v = Active;
    var files = v.Files;

    //total new Arabic size must fit on the drive
    long need = 0; foreach (var f in files) need += f.ArSize;
    CheckSpace(GameDir, need);

    // A file in state 3 holds an older translation, so its delta has to start from the backed-up
    // original. That backup is checked by size and hash before anything else is written.
    for (int i = 0; i < files.Count; i++) if (states[i] == 3) { //original only in this version's backup
      string bk = BackupPath(v, files[i]);
      if (!File.Exists(bk) || new FileInfo(bk).Length != files[i].OrigSize || Md5(bk, null) != files[i].OrigMd5)
        throw new UserError("لم نجد النسخة الاحتياطية من الملفات الأصلية، لذلك لا يمكن تحديث التعريب مباشرة.\nافحص سلامة ملفات اللعبة من المنصة، ثم شغّل هذا البرنامج مرة أخرى.", true);
    }

    // Only files still in state 1 are backed up. An existing backup that already matches is kept
    // and its size counted as done, so the bar still moves over 0.12..0.30. A new backup is
    // written as .tmp and verified before it takes the real name, so a half-written copy never
    // looks like a backup.
    long total = 0, done = 0;
    for (int i = 0; i < files.Count; i++) if (states[i] == 1) total += files[i].OrigSize;
    for (int i = 0; i < files.Count; i++) if (states[i] == 1) {
      var f = files[i];
      string src = Path.Combine(GameDir, f.RelPath), bk = BackupPath(v, f);
      if (File.Exists(bk) && new FileInfo(bk).Length == f.OrigSize && Md5(bk, null) == f.OrigMd5) { done += f.OrigSize; continue; }
      CheckSpace(bk, f.OrigSize);
      Copy(src, bk + ".tmp", n => { done += n; p("جارٍ حفظ نسخة احتياطية من الملفات الأصلية…", 0.12 + 0.18 * done / Math.Max(1, total)); });
      if (Md5(bk + ".tmp", null) != f.OrigMd5) throw new UserError("فشل حفظ النسخة الاحتياطية. لم يتم تعديل اللعبة.", false);
      if (File.Exists(bk)) File.Delete(bk);
      File.Move(bk + ".tmp", bk);
      Log("backup " + f.RelPath);
    }

    // The total is recounted as the translated size of the files that will be written, which
    // drives the bar over 0.30..0.80 and the verification over 0.80..0.97. Files in state 2 are
    // skipped.
    total = 0; for (int i = 0; i < files.Count; i++) if (states[i] == 1 || states[i] == 3) total += files[i].ArSize;
    var tmps = new string[files.Count]; //new Arabic files, named on disk before anything live is touched
    try {
      long written = 0;
      for (int i = 0; i < files.Count; i++) if (states[i] == 1 || states[i] == 3) {
        var f = files[i];
        string live = Path.Combine(GameDir, f.RelPath);
        tmps[i] = live + ".arabic.tmp";
        // at holds the bytes of earlier files. The decoder's progress value is added to it, as a
        // running count within the current file.
        long at = written;
        ApplyDelta(f.FwdRes, states[i] == 3 ? BackupPath(v, f) : live, tmps[i], f.ArSize, n => { p("جارٍ تطبيق التعريب…", 0.30 + 0.50 * (at + n) / Math.Max(1, total)); });
        written += f.ArSize;
      }
      // Every temp is hashed before any live file is touched. One bad temp throws, and the finally
      // block deletes all temps, so the game stays as it was.
      done = 0;
      for (int i = 0; i < files.Count; i++) if (tmps[i] != null) {
        string got = Md5(tmps[i], n => { done += n; p("جارٍ التحقق من سلامة الملفات…", 0.80 + 0.17 * done / Math.Max(1, total)); });
        if (got != files[i].ArMd5) throw new UserError("فشل التحقق من ملفات التعريب. لم يتم تعديل اللعبة.", false);
      }
      EnsureNotRunning();
      p("جارٍ إنهاء التركيب…", 0.98);
      // Each temp entry is cleared as soon as its file is moved, so the finally block only removes
      // temps that were never swapped in.
      for (int i = 0; i < files.Count; i++) if (tmps[i] != null) {
        ReplaceFile(tmps[i], Path.Combine(GameDir, files[i].RelPath));
        tmps[i] = null;
        Log("installed " + files[i].RelPath);
      }
    } finally {
      foreach (var t in tmps) if (t != null) { try { File.Delete(t); } catch { } }
    }
    // Appends and in-place patches run after the main files and each checks its own state, so
    // running Install again completes only what is still pending.
    foreach (var a in v.Appends) AppendInstall(a, p);
    foreach (var r in v.Inplace) InplaceInstall(r);
    p("تم", 1);
  }

  //replace a few bytes inside a game file in place
  private void InplaceInstall(RegionPatch r) {
    // State 0 means the file is not the expected version; it is logged and skipped rather than
    // failing the install. State 2 needs nothing. The resource bytes are loaded and verified
    // before the backup and the write. An older translation (3) is overwritten without a new
    // backup, because the backup taken from the original is already kept.
    int state = RegionState(r);
    if (state == 0) { Log("inplace skipped (different file) " + r.RelPath); return; }
    if (state == 2) return;
    var bytes = RegionBytes(r);
    if (state == 1) SaveRegionBackup(r);
    EnsureNotRunning();
    WriteRegion(r, bytes, r.ArMd5);
    Log("patched inplace " + r.RelPath + "@" + r.Offset);
  }
  /// <summary>
  /// Only translated or older-translated regions are written back. A missing or invalid backup is
  /// logged and skipped, so Restore goes on with the other parts.
  /// </summary>
  private void InplaceRestore(RegionPatch r) {
    int state = RegionState(r);
    if (state != 2 && state != 3) return;
    var orig = BackupBytes(r);
    if (orig == null) { Log("no backup for inplace " + r.RelPath + "@" + r.Offset); return; }
    EnsureNotRunning();
    WriteRegion(r, orig, r.OrigMd5);
    Log("restored inplace " + r.RelPath + "@" + r.Offset);
  }

  /// <summary>
  /// Mirrors Install in reverse: detect, rebuild the original of each non-original file as a temp,
  /// verify all temps, then swap. Detection takes the first 20% of the bar.
  /// </summary>
  public void Restore(StepProgress p) {
    EnsureNotRunning();
    if (RegionMode) { RegionRestore(p); return; }
    if (AddMode) { AddRestore(p); return; }
    var states = Detect(p, 0, 0.2);
    if (states == null) throw new UserError("ملفات اللعبة تغيّرت، ربما بسبب تحديث، لذلك لن نرجّع الملفات القديمة حتى لا تتعطل اللعبة.\nلإرجاع اللعبة الأصلية استخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
    var v = Active;
    var files = v.Files;

    //files that are still original are left as they are
    long total = 0, done = 0;
    // Files still in state 1 are left alone, so total counts only the original sizes that must be
    // rebuilt.
    for (int i = 0; i < files.Count; i++) if (states[i] != 1) total += files[i].OrigSize;
    // Appends and in-place regions are put back first, and even when no whole file needs
    // restoring.
    foreach (var a in v.Appends) AppendRestore(a, p);
    foreach (var r in v.Inplace) InplaceRestore(r);
    // Stopping here when nothing needs restoring also keeps the progress lines below, which divide
    // by total, from dividing by zero.
    if (total == 0) { p("تم", 1); return; }
    var tmps = new string[files.Count];
    try {
      // Each file's source is picked in order: a backup of the right size is copied; otherwise a
      // translated file (state 2) is run through the reverse delta; otherwise, for example an
      // older translation with no backup, the restore stops. The backup's hash is not checked
      // here, because every temp is hashed against OrigMd5 below.
      for (int i = 0; i < files.Count; i++) if (states[i] != 1) {
        var f = files[i];
        string src = Path.Combine(GameDir, f.RelPath), bk = BackupPath(v, f);
        tmps[i] = src + ".orig.tmp";
        long at = done;
        Action<long> ob = n => { done += n; p("جارٍ إرجاع الملفات الأصلية…", 0.20 + 0.55 * done / total); };
        // After a reverse delta, done is set to at plus the original size, so the next file's
        // progress starts from the right point.
        if (File.Exists(bk) && new FileInfo(bk).Length == f.OrigSize) Copy(bk, tmps[i], ob);
        else if (states[i] == 2 && f.RevRes != null) { ApplyDelta(f.RevRes, src, tmps[i], f.OrigSize, n => { p("جارٍ إرجاع الملفات الأصلية…", 0.20 + 0.55 * (at + n) / total); }); done = at + f.OrigSize; }
        else throw new UserError("لا توجد نسخة احتياطية لهذه الملفات.\nلإرجاع اللعبة الأصلية استخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
      }
      // All temps are verified before any swap, so a bad backup or delta leaves every game file
      // untouched.
      done = 0;
      for (int i = 0; i < files.Count; i++) if (tmps[i] != null) {
        string got = Md5(tmps[i], n => { done += n; p("جارٍ التحقق من سلامة الملفات…", 0.75 + 0.22 * done / total); });
        if (got != files[i].OrigMd5) throw new UserError("فشل التحقق من الملفات الأصلية. لم يتم تعديل اللعبة.\nاستخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
      }
      EnsureNotRunning();
      for (int i = 0; i < files.Count; i++) if (tmps[i] != null) {
        ReplaceFile(tmps[i], Path.Combine(GameDir, files[i].RelPath));
        tmps[i] = null;
        Log("restored " + files[i].RelPath);
      }
    } finally {
      foreach (var t in tmps) if (t != null) { try { File.Delete(t); } catch { } }
    }
    p("تم", 1);
  }

  //a data file that gets the Arabic data appended, plus its table file that is patched by a delta
  //state: -1 files missing, 0 not recognised, 1 original, 2 translated
  private int AppendState(AppendPatch a) {
    // The table file is hashed in full on every call, while the data file is judged by its length
    // plus, in the translated case, a hash of the appended tail only. For example, with
    // OrigDatSize 10,000 and BlobSize 2,000, translated requires length 12,000 and the MD5 of
    // bytes 10,000..11,999 to equal BlobMd5. A missing file in the pair gives -1.
    string dat = Full(a.RelDat), fat = Full(a.RelFat);
    if (!File.Exists(dat) || !File.Exists(fat)) return -1;
    long size = new FileInfo(dat).Length;
    string fatMd5 = Md5(fat, null);
    int s = 0;
    if (fatMd5 == a.OrigFatMd5 && size == a.OrigDatSize) s = 1;
    else if (fatMd5 == a.ArFatMd5 && size == a.OrigDatSize + a.BlobSize && TailMd5(dat, a.OrigDatSize, a.BlobSize) == a.BlobMd5) s = 2;
    Log("append " + a.RelDat + " = " + s + " (size " + size + ", fat " + fatMd5 + ")");
    return s;
  }
  /// <summary>
  /// Hashes exactly size bytes starting at offset. If the file ends early, the loop stops with left
  /// above zero and an empty string comes back instead of a hash.
  /// </summary>
  private static string TailMd5(string path, long offset, long size) {
    using (var md5 = MD5.Create())
    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20)) {
      fs.Seek(offset, SeekOrigin.Begin);
      var buf = new byte[1 << 20]; long left = size;
      while (left > 0) { int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left)); if (n <= 0) break; md5.TransformBlock(buf, 0, n, null, 0); left -= n; }
      md5.TransformFinalBlock(buf, 0, 0);
      return left == 0 ? BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant() : "";
    }
  }
  /// <summary>
  /// Depends on Active at the time of the call, so the same Active must be in place for install and
  /// restore to find the backup.
  /// </summary>
  private string AppendBackup(AppendPatch a) { return Path.Combine(DataDir(cfg), "backup", Active.Name, "append", a.RelFat); }

  //shrink the file, keeping its timestamps
  private static void TruncateKeepTime(string path, long size) {
    // The timestamps are captured first and put back after SetLength, so truncating leaves the
    // dates unchanged. Flush(true) forces the new length to disk before the handle closes.
    DateTime last = File.GetLastWriteTimeUtc(path), created = File.GetCreationTimeUtc(path);
    var attr = File.GetAttributes(path);
    if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
    using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) { fs.SetLength(size); fs.Flush(true); }
    try { File.SetCreationTimeUtc(path, created); File.SetLastWriteTimeUtc(path, last); } catch { }
  }

  /// <summary>
  /// Works only from state 1. It backs up the table file, builds and verifies the new table as a
  /// temp, loads and verifies the data to append, and only then appends to the data file and swaps
  /// in the table. A final state check undoes both files if the result is not recognised.
  /// </summary>
  private void AppendInstall(AppendPatch a, StepProgress p) {
    int state = AppendState(a);
    if (state != 1) return;
    string dat = Full(a.RelDat), fat = Full(a.RelFat);
    p("جارٍ تعريب المحتوى الإضافي…", 0.98);
    string bk = AppendBackup(a);
    // A backup that already matches OrigFatMd5 is reused; otherwise a fresh copy goes through .tmp
    // and is verified first.
    if (!File.Exists(bk) || Md5(bk, null) != a.OrigFatMd5) {
      Copy(fat, bk + ".tmp", null);
      if (Md5(bk + ".tmp", null) != a.OrigFatMd5) throw new UserError("فشل حفظ النسخة الاحتياطية للمحتوى الإضافي. لم يتم تعديله.", false);
      if (File.Exists(bk)) File.Delete(bk);
      File.Move(bk + ".tmp", bk);
      Log("backup " + a.RelFat);
    }
    string tmp = fat + ".arabic.tmp";
    try {
      //verify the delta and the appended data first: the data file is only touched once both are known good
      ApplyDelta(a.FatFwdRes, fat, tmp, new FileInfo(fat).Length, n => { });
      if (Md5(tmp, null) != a.ArFatMd5) throw new UserError("فشل التحقق من ملفات تعريب المحتوى الإضافي. لم يتم تعديله.", false);
      byte[] blob;
      // The appended data is read wholly into memory and gunzipped only when the resource name
      // ends in .gz. It must match both BlobSize and BlobMd5 before the data file is opened.
      using (var s = GameConfig.OpenResource(a.BlobRes))
      using (var gz = a.BlobRes.EndsWith(".gz") ? (Stream)new GZipStream(s, CompressionMode.Decompress) : s)
      using (var m = new MemoryStream()) { gz.CopyTo(m); blob = m.ToArray(); }
      if (blob.Length != a.BlobSize || Md5Bytes(blob) != a.BlobMd5) throw new UserError("البرنامج تالف، نزّله من جديد. لم يتم تعديل المحتوى الإضافي.", false);
      CheckSpace(dat, a.BlobSize);
      EnsureNotRunning();
      // The dates are captured before the append so they can be put back afterwards.
      var last = File.GetLastWriteTimeUtc(dat); var created = File.GetCreationTimeUtc(dat);
      var attr = File.GetAttributes(dat);
      if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(dat, attr & ~FileAttributes.ReadOnly);
      // The length is checked again with the file open for writing, so data is appended only to a
      // file of exactly the original size.
      using (var fsd = new FileStream(dat, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {
        if (fsd.Length != a.OrigDatSize) throw new UserError("حجم ملف المحتوى الإضافي تغيّر، لذلك لم نعدّله.", false);
        fsd.Seek(0, SeekOrigin.End);
        fsd.Write(blob, 0, blob.Length);
        fsd.Flush(true);
      }
      //give the data file its original dates back
      try { File.SetCreationTimeUtc(dat, created); File.SetLastWriteTimeUtc(dat, last); } catch { }
      // If the table swap fails, the data file is cut back to its original size, so the pair stays
      // in its original, matching state.
      try { ReplaceFile(tmp, fat); } catch { TruncateKeepTime(dat, a.OrigDatSize); throw; }
    } finally {
      try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
    }
    // The undo copies the table backup through a temp. Any failure during the undo is swallowed
    // because the UserError below is thrown in either case.
    if (AppendState(a) != 2) { //something did not hold together: give back the untouched files
      try { TruncateKeepTime(dat, a.OrigDatSize); Copy(bk, fat + ".orig.tmp", null); ReplaceFile(fat + ".orig.tmp", fat); } catch { }
      throw new UserError("فشل التحقق من تعريب المحتوى الإضافي، وأرجعنا ملفاته الأصلية.\nاستخدم خيار فحص سلامة الملفات من المنصة إذا واجهت مشكلة.", true);
    }
    Log("installed append " + a.RelDat);
  }

  /// <summary>
  /// Works only from state 2. The table source is a verified backup, or else the reverse delta
  /// applied to the live table. The data file is cut back only after the rebuilt table has passed
  /// its hash check.
  /// </summary>
  private void AppendRestore(AppendPatch a, StepProgress p) {
    if (AppendState(a) != 2) return;
    EnsureNotRunning();
    p("جارٍ إرجاع ملفات المحتوى الإضافي…", 0.10);
    string dat = Full(a.RelDat), fat = Full(a.RelFat), bk = AppendBackup(a);
    string tmp = fat + ".orig.tmp";
    try {
      // The backup is used only when its hash matches; otherwise the reverse delta runs on the
      // current table, with its current length passed as the size.
      if (File.Exists(bk) && Md5(bk, null) == a.OrigFatMd5) Copy(bk, tmp, null);
      else if (a.FatRevRes != null) ApplyDelta(a.FatRevRes, fat, tmp, new FileInfo(fat).Length, n => { });
      else throw new UserError("لا توجد نسخة احتياطية لملفات المحتوى الإضافي.\nاستخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
      if (Md5(tmp, null) != a.OrigFatMd5) throw new UserError("فشل التحقق من ملفات المحتوى الإضافي الأصلية. لم يتم تعديلها.\nاستخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
      // The data file is truncated before the table swap. AppendState after the swap confirms the
      // pair reads as original again.
      TruncateKeepTime(dat, a.OrigDatSize);
      ReplaceFile(tmp, fat);
    } finally {
      try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
    }
    if (AppendState(a) != 1) throw new UserError("تعذّر التحقق من إرجاع ملفات المحتوى الإضافي.\nاستخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
    Log("restored append " + a.RelDat);
  }

  // ---------------- add-mode ----------------

  public bool AddMode { get { return cfg.Variants[0].Adds.Count > 0; } }
  /// <summary>
  /// Configured paths use backslashes, which are turned into the platform separator before being
  /// joined to GameDir.
  /// </summary>
  private string Full(string rel) { return Path.Combine(GameDir, rel.Replace('\\', Path.DirectorySeparatorChar)); }
  /// <summary>
  /// Each line of the manifest is either a relative path that was added or a marker starting with @
  /// (mods-list creation, launcher changes, the earlier language).
  /// </summary>
  private string ManifestPath { get { return Path.Combine(DataDir(cfg), "installed.txt"); } }

  //a shared file under Modules\<name>\ belongs to the module whose SubModule.xml is in that folder
  private string SharedGroupMarker(AddFile a) {
    string rel = a.RelPath.Replace('/', '\\');
    if (!rel.StartsWith("Modules\\", StringComparison.OrdinalIgnoreCase)) return null;
    var seg = rel.Split('\\');
    if (seg.Length <= 2) return null;
    return "Modules\\" + seg[1] + "\\SubModule.xml";
  }

  /// <summary>
  /// The size is checked before the hash, so a file with the wrong length is never read.
  /// </summary>
  private bool OurFileOk(AddFile a) {
    var path = Full(a.RelPath);
    return File.Exists(path) && new FileInfo(path).Length == a.Size && Md5(path, null) == a.Md5;
  }

  /// <summary>
  /// Shared files count only as a loader check: their module marker, or the file itself when there
  /// is no marker, must exist. Only the non-shared files are counted toward own, present and ok.
  /// </summary>
  private GameState AddCheck() {
    var v = cfg.Variants[0];
    Active = v;
    int own = 0, ok = 0, present = 0; bool loaderMissing = false;
    foreach (var a in v.Adds) {
      // A shared file is never counted as one of ours, so its hash is never checked.
      if (a.Shared) { if (!File.Exists(Full(SharedGroupMarker(a) ?? a.RelPath))) loaderMissing = true; continue; }
      own++;
      if (File.Exists(Full(a.RelPath))) { present++; if (OurFileOk(a)) ok++; }
    }
    Log("add-check ok=" + ok + "/" + own + " present=" + present + " loaderMissing=" + loaderMissing);
    // If none of our own files exists the game counts as original, whatever shared files are
    // there.
    if (present == 0) return GameState.Original;
    // All files correct but the launcher module not selected, or the language not matching, is
    // reported as Update, so Install runs again and enables it.
    if (ok == own && !loaderMissing && !string.IsNullOrEmpty(v.BlModule) && !BlIsEnabled(v)) return GameState.Update;
    return ok == own && !loaderMissing ? GameState.Arabic : GameState.Update;
  }

  //paths and markers we added (our manifest)
  private List<string> ReadManifest() {
    // Lines are trimmed and blank ones dropped. A read error gives an empty list. Contains checks
    // below compare the exact text.
    var list = new List<string>();
    try { if (File.Exists(ManifestPath)) foreach (var l in File.ReadAllLines(ManifestPath, Encoding.UTF8)) if (l.Trim().Length > 0) list.Add(l.Trim()); } catch { }
    return list;
  }

  /// <summary>
  /// Copies every add file through a verified temp, records each path in the manifest, registers
  /// the mod in the mods list and then enables the launcher module. The manifest is written before
  /// and after the launcher edit.
  /// </summary>
  private void AddInstall(StepProgress p) {
    var v = cfg.Variants[0];
    Active = v;
    var manifest = ReadManifest();
    long total = 0, done = 0;
    foreach (var a in v.Adds) total += a.Size;
    // Space is checked for the full size of all add files, including ones that end up skipped.
    CheckSpace(GameDir, total);
    if (!string.IsNullOrEmpty(v.BlModule)) BlPrecheck();
    // Collects modules whose marker already exists but whose shared file is not in our manifest,
    // that is, modules installed by something else. Their shared files are not overwritten below.
    var foreignGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var a in v.Adds) {
      string b = a.Shared ? SharedGroupMarker(a) : null;
      if (b != null && File.Exists(Full(b)) && !manifest.Contains(a.RelPath)) foreignGroups.Add(b);
    }
    foreach (var a in v.Adds) {
      string path = Full(a.RelPath);
      // Skipped files still add their size to done, so the progress bar stays in step with total.
      if (a.Shared && SharedGroupMarker(a) != null && foreignGroups.Contains(SharedGroupMarker(a))) { done += a.Size; continue; } //that module is already there
      if (a.Shared && File.Exists(path) && SharedGroupMarker(a) == null) { done += a.Size; Log("keep existing " + a.RelPath); continue; } //keep what is already there
      if (!a.Shared && OurFileOk(a)) { done += a.Size; if (!manifest.Contains(a.RelPath)) manifest.Add(a.RelPath); continue; }
      // Unpacks into a temp, gunzipping only for .gz resources, with progress over 0.05..0.90, and
      // replaces the target only after its hash matches. The file's dates are not preserved here.
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      string tmp = path + ".arabic.tmp";
      try {
        using (var s = GameConfig.OpenResource(a.Res))
        using (var raw = a.Res.EndsWith(".gz") ? (Stream)new GZipStream(s, CompressionMode.Decompress) : s)
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write)) {
          var buf = new byte[1 << 20]; int r;
          while ((r = raw.Read(buf, 0, buf.Length)) > 0) { fs.Write(buf, 0, r); done += r; p("جارٍ نسخ ملفات التعريب…", 0.05 + 0.85 * done / Math.Max(1, total)); }
        }
        if (Md5(tmp, null) != a.Md5) throw new UserError("فشل التحقق من ملفات التعريب. لم يتم تعديل اللعبة.", false);
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
      } finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
      // A path is recorded whether the file was written now or was already correct, so AddRestore
      // and later installs see it as ours.
      if (!manifest.Contains(a.RelPath)) manifest.Add(a.RelPath);
      Log("added " + a.RelPath);
    }
    // The creation marker is added only when ModsXmlAdd had to create the file, so that restore
    // deletes the whole file instead of editing it.
    if (!string.IsNullOrEmpty(v.ModsXml) && ModsXmlAdd(v) && !manifest.Contains("@modsxml-created")) manifest.Add("@modsxml-created");
    File.WriteAllLines(ManifestPath, manifest.ToArray(), Encoding.UTF8); //save progress before the launcher settings are edited
    if (!string.IsNullOrEmpty(v.BlModule)) {
      p("جارٍ تفعيل التعريب في مشغّل اللعبة…", 0.95);
      // BlEnable appends its @bl- markers to the same list, which is then saved again.
      BlEnable(v, manifest);
      File.WriteAllLines(ManifestPath, manifest.ToArray(), Encoding.UTF8);
    }
    p("تم", 1);
  }

  /// <summary>
  /// Deletes each add file that exists, except shared files not in the manifest. Non-shared files
  /// are deleted whether or not they were recorded. A failed delete stops the restore with an error
  /// before the mods list and the launcher are touched.
  /// </summary>
  private void AddRestore(StepProgress p) {
    var v = cfg.Variants[0];
    Active = v;
    var manifest = ReadManifest();
    foreach (var a in v.Adds) {
      string path = Full(a.RelPath);
      if (!File.Exists(path)) continue;
      if (a.Shared && !manifest.Contains(a.RelPath)) continue; //a shared file we did not add
      try { File.Delete(path); Log("removed " + a.RelPath); }
      catch (Exception ex) { throw new UserError("تعذّر حذف الملف:\n" + a.RelPath + "\n" + ex.Message, false); }
    }
    //take our entry out of the mod manager's list
    if (!string.IsNullOrEmpty(v.ModsXml)) ModsXmlRemove(v, manifest.Contains("@modsxml-created"));
    if (!string.IsNullOrEmpty(v.BlModule)) BlRestore(v, manifest);
    // Walks up from each file's folder and removes folders left empty. It stops at the first
    // non-empty folder and never goes above GameDir; errors are ignored.
    foreach (var a in v.Adds) { //tidy up now-empty folders on the way up
      try {
        string dir = Path.GetDirectoryName(Full(a.RelPath));
        while (dir != null && dir.Length > GameDir.Length && Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) { Directory.Delete(dir); dir = Path.GetDirectoryName(dir); }
      } catch { }
    }
    // The manifest is removed last, after every step that reads its markers.
    try { File.Delete(ManifestPath); } catch { }
    p("تم", 1);
  }

  // ---------------- region-mode ----------------

  public bool RegionMode { get { return cfg.Variants[0].Regions.Count > 0; } }
  private string RegionBackup(RegionPatch r) { return Path.Combine(DataDir(cfg), "backup", "regions", r.RelPath.Replace('\\', '_') + "@" + r.Offset + ".bin"); }

  private static string Md5Bytes(byte[] b) { using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

  /// <summary>
  /// Loops because Read can return fewer bytes than asked. If the file ends before the region does,
  /// it returns null.
  /// </summary>
  private byte[] ReadRegion(RegionPatch r) {
    using (var fs = new FileStream(Full(r.RelPath), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
      var b = new byte[r.Length]; int n = 0;
      fs.Seek(r.Offset, SeekOrigin.Begin);
      while (n < b.Length) { int k = fs.Read(b, n, b.Length - n); if (k <= 0) break; n += k; }
      return n == b.Length ? b : null;
    }
  }

  //1 original, 2 translated, 3 an older translation, 0 anything else
  private int RegionState(RegionPatch r) {
    // The whole file must have exactly FileSize bytes before the region is read, so any change of
    // length counts as an unknown file (0).
    string path = Full(r.RelPath);
    if (!File.Exists(path) || new FileInfo(path).Length != r.FileSize) { Log("region " + r.RelPath + " size mismatch"); return 0; }
    var b = ReadRegion(r);
    if (b == null) return 0;
    string m = Md5Bytes(b);
    int s = m == r.OrigMd5 ? 1 : m == r.ArMd5 ? 2 : r.OldArMd5.Contains(m) ? 3 : 0;
    Log("region " + r.RelPath + "@" + r.Offset + " = " + s + " (" + m + ")");
    return s;
  }

  /// <summary>
  /// Loads the resource in full and throws unless its length and hash match the translated region,
  /// so a damaged resource stops the operation before anything is written.
  /// </summary>
  private byte[] RegionBytes(RegionPatch r) {
    using (var s = GameConfig.OpenResource(r.Res))
    using (var raw = r.Res.EndsWith(".gz") ? (Stream)new GZipStream(s, CompressionMode.Decompress) : s)
    using (var m = new MemoryStream()) {
      raw.CopyTo(m);
      var b = m.ToArray();
      if (b.Length != r.Length || Md5Bytes(b) != r.ArMd5) throw new UserError("البرنامج تالف، نزّله من جديد. لم يتم تعديل اللعبة.", false);
      return b;
    }
  }

  /// <summary>
  /// Returns the stored bytes only when their length and OrigMd5 match; a missing file, a read
  /// error or a mismatch give null.
  /// </summary>
  private byte[] BackupBytes(RegionPatch r) {
    try {
      string bk = RegionBackup(r);
      if (File.Exists(bk)) { var b = File.ReadAllBytes(bk); if (b.Length == r.Length && Md5Bytes(b) == r.OrigMd5) return b; }
    } catch { }
    return null;
  }

  /// <summary>
  /// A valid backup that already exists is kept, so an original saved earlier is never replaced.
  /// The region is written to .tmp, read back and checked against OrigMd5 before the rename, so the
  /// region must still be original when this is called.
  /// </summary>
  private void SaveRegionBackup(RegionPatch r) {
    if (BackupBytes(r) != null) return;
    var b = ReadRegion(r);
    string bk = RegionBackup(r);
    Directory.CreateDirectory(Path.GetDirectoryName(bk));
    File.WriteAllBytes(bk + ".tmp", b);
    var got = File.ReadAllBytes(bk + ".tmp");
    if (got.Length != r.Length || Md5Bytes(got) != r.OrigMd5) { try { File.Delete(bk + ".tmp"); } catch { } throw new UserError("فشل حفظ النسخة الاحتياطية. لم يتم تعديل اللعبة.", false); }
    if (File.Exists(bk)) File.Delete(bk);
    File.Move(bk + ".tmp", bk);
    Log("backup region " + r.RelPath + "@" + r.Offset);
  }

  //writing the data in place keeps the file's modification date
  private void WriteRegion(RegionPatch r, byte[] b, string want) {
    // Only the last-write time is saved and put back; an in-place write leaves the creation time
    // unchanged. The length is checked again with the file open, and after writing the region is
    // read back and must hash to want.
    string path = Full(r.RelPath);
    var last = File.GetLastWriteTimeUtc(path);
    var attr = File.GetAttributes(path);
    if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
    using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {
      if (fs.Length != r.FileSize) throw new UserError("حجم ملف اللعبة تغيّر، لذلك لم نعدّله:\n" + r.RelPath, false);
      fs.Seek(r.Offset, SeekOrigin.Begin);
      fs.Write(b, 0, b.Length);
      fs.Flush(true);
    }
    try { File.SetLastWriteTimeUtc(path, last); } catch { }
    var got = ReadRegion(r);
    if (got == null || Md5Bytes(got) != want) throw new UserError("فشل التحقق من الملف بعد الكتابة:\n" + r.RelPath + "\nاستخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
  }

  /// <summary>
  /// Only non-shared add files count; a shared file can exist without this tool.
  /// </summary>
  private bool AnyAddPresent(Variant v) {
    foreach (var a in v.Adds)
      if (!a.Shared && File.Exists(Full(a.RelPath))) return true;
    return false;
  }

  /// <summary>
  /// Classifies every region first and sets OursPresent before any early return. Any unknown region
  /// makes the game a mismatch, whatever the add files show.
  /// </summary>
  private GameState RegionCheck() {
    var v = cfg.Variants[0];
    Active = v;
    bool allOrig = true, allOurs = true, anyMismatch = false, someUpdated = false, someOurs = false;
    foreach (var r in v.Regions) {
      var s = RegionState(r);
      if (s == 0) anyMismatch = true;
      if (s != 1) allOrig = false;
      if (s != 2) allOurs = false;
      if (s == 2 || s == 3) someOurs = true;
      if (s == 3) someUpdated = true;
    }
    // Set before the Mismatch return, so it is also filled in when the result is Mismatch.
    OursPresent = someOurs || AnyAddPresent(v);
    if (anyMismatch) return GameState.Mismatch;
    // With no add files, a state is derived from the regions alone so the same rules below apply.
    // Regions all 2 give Arabic and Arabic, so Arabic. A mix of 1 and 2 with no 3 gives Arabic for
    // the adds but neither allOrig nor allOurs, so Mixed.
    var addState = v.Adds.Count > 0 ? AddCheck() : (allOrig ? GameState.Original : GameState.Arabic);
    if (allOrig && addState == GameState.Original) return GameState.Original;
    if (allOurs && addState == GameState.Arabic) return GameState.Arabic;
    if (someUpdated || addState == GameState.Update) return GameState.Update;
    return GameState.Mixed;
  }

  /// <summary>
  /// Checks every region and loads and verifies all resource bytes before any backup or write, so
  /// an unknown region or a damaged resource stops the operation with nothing changed. Backups of
  /// original regions come next, then the add files, then the region writes.
  /// </summary>
  private void RegionInstall(StepProgress p) {
    var v = cfg.Variants[0];
    Active = v;
    if (GameLocator.IsStoreProtected(GameDir)) throw new UserError("هذه النسخة من متجر مايكروسوفت محمية ولا تسمح بتعديل ملفاتها.", false);
    p("جارٍ فحص ملفات اللعبة…", 0.02);
    int n = v.Regions.Count; //verify the whole batch before any of it is written
    var states = new int[n];
    var bytes = new byte[n][];
    for (int i = 0; i < n; i++) {
      states[i] = RegionState(v.Regions[i]);
      if (states[i] == 0) throw new UserError("ملفات اللعبة لا تطابق هذا التعريب، ربما بسبب تحديث للعبة. لم يتم تعديل اللعبة.\nتابع موقعنا للحصول على نسخة محدّثة من التعريب.", false);
      bytes[i] = RegionBytes(v.Regions[i]);
    }
    for (int i = 0; i < n; i++) if (states[i] == 1) SaveRegionBackup(v.Regions[i]);
    p("جارٍ حفظ نسخة احتياطية من الملفات الأصلية…", 0.08);
    // The nested add install reports over 0.10..0.85. Its final call at 1 is dropped so the outer
    // bar does not show completion early.
    if (v.Adds.Count > 0)
      AddInstall(new StepProgress(delegate(string s, double f) { if (f < 1) p(s, 0.1 + 0.75 * f); }));
    EnsureNotRunning();
    // Progress runs over 0.86..0.98. For example, with 4 regions, i = 2 reports 0.86 + 0.12 * 2 /
    // 4 = 0.92. Regions already translated are skipped.
    for (int i = 0; i < n; i++) {
      p("جارٍ تطبيق التعريب على ملفات اللعبة…", 0.86 + 0.12 * i / n);
      if (states[i] == 2) continue;
      WriteRegion(v.Regions[i], bytes[i], v.Regions[i].ArMd5);
      Log("patched region " + v.Regions[i].RelPath + "@" + v.Regions[i].Offset);
    }
    p("تم", 1);
  }

  /// <summary>
  /// Restores every translated or older-translated region that has a valid backup, removes the add
  /// files, and only then reports missing backups. The user therefore gets as much back as possible
  /// before the error.
  /// </summary>
  private void RegionRestore(StepProgress p) {
    var v = cfg.Variants[0];
    Active = v;
    p("جارٍ فحص ملفات اللعبة…", 0.05);
    bool missingBackup = false;
    // Regions that are original or unknown are left untouched.
    int n = v.Regions.Count; //only translated regions with a backup are written back
    for (int i = 0; i < n; i++) {
      var r = v.Regions[i];
      var s = RegionState(r);
      if (s != 2 && s != 3) continue;
      byte[] b = BackupBytes(r);
      if (b == null) { missingBackup = true; Log("no backup for " + r.RelPath + "@" + r.Offset); continue; }
      EnsureNotRunning();
      p("جارٍ إرجاع الملفات الأصلية…", 0.10 + 0.50 * i / n);
      WriteRegion(r, b, r.OrigMd5);
      Log("restored region " + r.RelPath + "@" + r.Offset);
    }
    p("جارٍ إزالة ملفات التعريب…", 0.70);
    // The nested add removal reports over 0.70..0.98, with its final call at 1 dropped.
    if (v.Adds.Count > 0)
      AddRestore(new StepProgress(delegate(string s, double f) { if (f < 1) p(s, 0.70 + 0.28 * f); }));
    if (missingBackup) throw new UserError("أزلنا ملفات التعريب، لكن لم نجد النسخة الاحتياطية لبعض ملفات اللعبة.\nلإرجاعها كاملة استخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
    p("تم", 1);
  }

  //registration in the mod manager's list file; returns true when it had to create the file
  private bool ModsXmlAdd(Variant v) {
    // Creates a complete list file with a byte order mark when none exists, and returns true so
    // the manifest records the creation. Otherwise the mod block and load-order entry are spliced
    // in as text, each only when missing (ignoring case), so repeated installs add no duplicates.
    // A file without the closing tag has that part left out.
    string path = Full(v.ModsXml);
    string block = "    <Mod folder=\"" + v.ModFolder + "\">\r\n      <Name>" + v.ModName + "</Name>\r\n      <Enabled>true</Enabled>\r\n      <Overwrite>false</Overwrite>\r\n      <DisabledGroups />\r\n    </Mod>\r\n";
    if (!File.Exists(path)) {
      File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<ModsManager>\r\n  <Mods>\r\n" + block + "  </Mods>\r\n  <LoadOrder>\r\n    <Mod>" + v.ModFolder + "</Mod>\r\n  </LoadOrder>\r\n</ModsManager>\r\n", new UTF8Encoding(true));
      return true;
    }
    string x = File.ReadAllText(path, Encoding.UTF8);
    if (x.IndexOf("folder=\"" + v.ModFolder + "\"", StringComparison.OrdinalIgnoreCase) < 0) {
      int i = x.IndexOf("</Mods>", StringComparison.OrdinalIgnoreCase);
      // The text before </Mods> ends with that line's indentation. The block's four leading spaces
      // become two, giving four in total, and the trailing two spaces indent </Mods> again. For
      // example, "  </Mods>" becomes "    <Mod folder=...>...\r\n  </Mods>".
      if (i >= 0) x = x.Substring(0, i) + block.TrimStart(' ').Insert(0, "  ") + "  " + x.Substring(i);
    }
    if (x.IndexOf("<Mod>" + v.ModFolder + "</Mod>", StringComparison.OrdinalIgnoreCase) < 0) {
      int i = x.IndexOf("</LoadOrder>", StringComparison.OrdinalIgnoreCase);
      // Same splicing for the load order: "  </LoadOrder>" becomes "    <Mod>folder</Mod>\r\n
      // </LoadOrder>".
      if (i >= 0) x = x.Substring(0, i) + "  <Mod>" + v.ModFolder + "</Mod>\r\n  " + x.Substring(i);
    }
    File.WriteAllText(path, x, new UTF8Encoding(true));
    return false;
  }

  /// <summary>
  /// A list file this tool created is deleted outright. Otherwise the mod block and the load-order
  /// line are removed by pattern, each with its indentation and one line break. The folder name is
  /// escaped for the pattern.
  /// </summary>
  private void ModsXmlRemove(Variant v, bool created) {
    string path = Full(v.ModsXml);
    if (!File.Exists(path)) return;
    // Deleting the file when it was created here leaves no empty list behind; a delete failure is
    // ignored.
    if (created) { try { File.Delete(path); } catch { } return; }
    string x = File.ReadAllText(path, Encoding.UTF8);
    // Singleline lets the lazy .*? run across lines up to the first closing </Mod> after the
    // folder's own tag.
    x = Regex.Replace(x, "[ \\t]*<Mod folder=\"" + Regex.Escape(v.ModFolder) + "\">.*?</Mod>\\r?\\n?", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    x = Regex.Replace(x, "[ \\t]*<Mod>" + Regex.Escape(v.ModFolder) + "</Mod>\\r?\\n?", "", RegexOptions.IgnoreCase);
    File.WriteAllText(path, x, new UTF8Encoding(true));
  }

  // ---------------- Mount & Blade II: Bannerlord ----------------
  // The launcher loads a module only when it is selected in Configs\LauncherData.xml, and the
  // game's language is set in Configs\BannerlordConfig.txt.

  private static string BlConfigDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Mount and Blade II Bannerlord", "Configs"); } }
  /// <summary>
  /// The launcher settings live in the user's Documents folder, not under GameDir, so they are read
  /// and written at this fixed location.
  /// </summary>
  private static string BlLauncher { get { return Path.Combine(BlConfigDir, "LauncherData.xml"); } }
  private static string BlConfigTxt { get { return Path.Combine(BlConfigDir, "BannerlordConfig.txt"); } }

  //both files exist only once the game has run
  private void BlPrecheck() {
    // Runs before any add file is copied, so a first-time user gets the message with nothing in
    // the game changed.
    if (!File.Exists(BlLauncher) || !File.Exists(BlConfigTxt))
      throw new UserError("شغّل اللعبة مرة واحدة من Steam حتى القائمة الرئيسية ثم أغلقها، وبعدها اضغط «تعريب اللعبة».\n(اللعبة تنشئ ملفات إعداداتها في أول تشغيل)", false);
  }

  //the UserModData block of one module, with its line
  private static Match BlFind(string sp, string id) {
    // Matches the leading indentation, the block whose first child is the given Id, everything up
    // to the first closing tag, and the trailing spaces and one line break, so removing the match
    // takes out the whole lines. Only the first match is returned and the Id comparison is
    // case-sensitive.
    return Regex.Match(sp, "[ \\t]*<UserModData>\\s*<Id>" + Regex.Escape(id) + "</Id>.*?</UserModData>[ \\t]*\\r?\\n?", RegexOptions.Singleline);
  }
  /// <summary>
  /// Builds one block with fixed indentation and CRLF line ends, to match the layout that BlFind
  /// removes.
  /// </summary>
  private static string BlEntry(string id, string ver, bool sel) {
    return "      <UserModData>\r\n        <Id>" + id + "</Id>\r\n        <LastKnownVersion>" + ver + "</LastKnownVersion>\r\n        <IsSelected>" + (sel ? "true" : "false") + "</IsSelected>\r\n      </UserModData>\r\n";
  }

  //a variant counts as active when its module is selected in the launcher list and the language matches
  private bool BlIsEnabled(Variant v) {
    // Looks for the module only inside the SingleplayerData section. The language is taken from
    // the first Language= line; a leading U+FEFF is ignored and 9 is the length of "Language=".
    // Any read error gives false, which makes AddCheck report Update.
    try {
      var launcher = File.ReadAllText(BlLauncher, Encoding.UTF8);
      int s0 = launcher.IndexOf("<SingleplayerData>"), s1 = launcher.IndexOf("</SingleplayerData>");
      if (s0 < 0 || s1 < 0) return false;
      var m = BlFind(launcher.Substring(s0, s1 - s0), v.BlModule);
      if (!m.Success || m.Value.IndexOf("<IsSelected>true</IsSelected>", StringComparison.OrdinalIgnoreCase) < 0) return false;
      foreach (var line in File.ReadAllLines(BlConfigTxt, Encoding.UTF8))
        if (line.TrimStart('\uFEFF').StartsWith("Language=")) return line.TrimStart('\uFEFF').Substring(9).Trim() == v.BlLanguage;
      return false;
    } catch { return false; }
  }

  /// <summary>
  /// Reads the whole file to see whether it begins with a UTF-8 byte order mark, so a rewrite keeps
  /// the same form.
  /// </summary>
  private static Encoding EncodingOf(string path) {
    byte[] b = File.ReadAllBytes(path);
    bool bom = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;
    return new UTF8Encoding(bom);
  }

  //every UserModData block keeps its version; only the flag changes
  private static string SetSelected(string block, bool sel) {
    // Any word value of the flag is replaced, so blocks holding true or false are both handled.
    return Regex.Replace(block, "<IsSelected>\\w+</IsSelected>", "<IsSelected>" + (sel ? "true" : "false") + "</IsSelected>");
  }

  /// <summary>
  /// Edits the singleplayer module list in place: it selects required modules, deselects
  /// conflicting ones and moves our module to the end as selected. It then sets the language. Every
  /// change that restore must undo is recorded in the manifest.
  /// </summary>
  private void BlEnable(Variant v, List<string> manifest) {
    string bk = Path.Combine(DataDir(cfg), "backup", "configs"); //first-touch copies
    Directory.CreateDirectory(bk);
    // The copies are made only on the first enable and never overwritten, so they keep the
    // settings as they were before any change.
    if (!File.Exists(Path.Combine(bk, "LauncherData.xml"))) File.Copy(BlLauncher, Path.Combine(bk, "LauncherData.xml"));
    if (!File.Exists(Path.Combine(bk, "BannerlordConfig.txt"))) File.Copy(BlConfigTxt, Path.Combine(bk, "BannerlordConfig.txt"));

    //launcher: only the singleplayer block is rewritten
    string launcher = File.ReadAllText(BlLauncher, Encoding.UTF8);
    // sp runs from the opening tag up to, but not including, the closing tag; everything outside
    // it is written back unchanged.
    int s0 = launcher.IndexOf("<SingleplayerData>"), s1 = launcher.IndexOf("</SingleplayerData>");
    if (s0 < 0 || s1 < 0) throw new UserError("ملف إعدادات مشغّل اللعبة غير مفهوم. شغّل اللعبة مرة واحدة ثم أعد المحاولة.", false);
    string sp = launcher.Substring(s0, s1 - s0);
    int md = sp.IndexOf("<ModDatas>");
    // With no module list, an empty ModDatas pair is placed right after the opening tag so the
    // inserts below have somewhere to go.
    if (md < 0) { //no module list yet: start an empty one
      sp = sp.Replace("<SingleplayerData>", "<SingleplayerData>\r\n    <ModDatas>\r\n      </ModDatas>");
      md = sp.IndexOf("<ModDatas>");
    }
    // Required modules are inserted before the first existing block, or before </ModDatas> when
    // the list is empty.
    int first = sp.IndexOf("<UserModData>", md);
    if (first < 0) first = sp.IndexOf("</ModDatas>", md);
    // Stepping back to the character after the previous newline gives the start of that line, so
    // an inserted block with its own indentation sits on whole lines.
    first = sp.LastIndexOf('\n', first) + 1; //start of that element's line

    //modules we depend on must be selected
    foreach (var id in v.BlRequire) {
      var m = BlFind(sp, id);
      if (!m.Success) { sp = sp.Insert(first, BlEntry(id, "v1.0.0.0", true)); manifest.Add("@bl-added:" + id); }
      else if (m.Value.IndexOf("<IsSelected>true</IsSelected>", StringComparison.OrdinalIgnoreCase) < 0) {
        sp = sp.Substring(0, m.Index) + SetSelected(m.Value, true) + sp.Substring(m.Index + m.Length);
        manifest.Add("@bl-selected:" + id);
      }
    }
    //conflicting modules are turned off
    foreach (var id in v.BlConflict) {
      var m = BlFind(sp, id);
      if (!m.Success || m.Value.IndexOf("<IsSelected>true</IsSelected>", StringComparison.OrdinalIgnoreCase) < 0) continue;
      sp = sp.Substring(0, m.Index) + SetSelected(m.Value, false) + sp.Substring(m.Index + m.Length);
      manifest.Add("@bl-unselected:" + id);
    }

    // Our block is always removed and written again just before </ModDatas>, so it is last in the
    // list. It is recorded as added only when it was not already there.
    var own = BlFind(sp, v.BlModule); //our entry is written again at the end of the list
    if (own.Success) sp = sp.Remove(own.Index, own.Length);
    else manifest.Add("@bl-added:" + v.BlModule);
    // As with first, the insert goes at the start of the </ModDatas> line.
    int end = sp.LastIndexOf("</ModDatas>");
    end = sp.LastIndexOf('\n', end) + 1;
    sp = sp.Insert(end, BlEntry(v.BlModule, "v1.0.0.0", true));
    // Splices the edited section back between the untouched text before and after it.
    launcher = launcher.Substring(0, s0) + sp + launcher.Substring(s1);
    File.WriteAllText(BlLauncher, launcher, EncodingOf(BlLauncher));

    //language: the previous value is remembered once so it can be given back
    var lines = new List<string>(File.ReadAllLines(BlConfigTxt, Encoding.UTF8));
    // Every Language= line is set to our language. The earlier value is recorded only when it
    // differs from ours and no @bl-lang marker exists yet, so a repeat install keeps the first
    // language that was remembered.
    bool found = false;
    for (int i = 0; i < lines.Count; i++) {
      var t = lines[i].TrimStart('\uFEFF');
      if (!t.StartsWith("Language=")) continue;
      var was = t.Substring(9).Trim();
      if (was != v.BlLanguage && !manifest.Exists(delegate(string s) { return s.StartsWith("@bl-lang:"); })) manifest.Add("@bl-lang:" + was);
      lines[i] = "Language=" + v.BlLanguage;
      found = true;
    }
    // With no Language= line, one is added at the top and English is recorded as the value to put
    // back.
    if (!found) { lines.Insert(0, "Language=" + v.BlLanguage); manifest.Add("@bl-lang:English"); }
    File.WriteAllLines(BlConfigTxt, lines.ToArray(), EncodingOf(BlConfigTxt));
    Log("bannerlord: module enabled, language " + v.BlLanguage);
  }

  /// <summary>
  /// Removes our module, removes other modules that were added, deselects ones that were selected,
  /// selects ones that were deselected, then writes back the remembered language. Any exception is
  /// only logged, so AddRestore still finishes and deletes the manifest.
  /// </summary>
  private void BlRestore(Variant v, List<string> manifest) {
    try {
      if (File.Exists(BlLauncher)) {
        string launcher = File.ReadAllText(BlLauncher, Encoding.UTF8);
        int s0 = launcher.IndexOf("<SingleplayerData>"), s1 = launcher.IndexOf("</SingleplayerData>");
        if (s0 >= 0 && s1 >= 0) {
          string sp = launcher.Substring(s0, s1 - s0);
          // Our own block is removed whether or not the manifest lists it.
          var m = BlFind(sp, v.BlModule);
          if (m.Success) sp = sp.Remove(m.Index, m.Length);
          // The prefix lengths 10, 13 and 15 are the lengths of "@bl-added:", "@bl-selected:" and
          // "@bl-unselected:". Blocks that are no longer present are skipped.
          foreach (var entry in manifest) {
            if (entry.StartsWith("@bl-added:") && entry.Substring(10) != v.BlModule) { var d = BlFind(sp, entry.Substring(10)); if (d.Success) sp = sp.Remove(d.Index, d.Length); }
            else if (entry.StartsWith("@bl-selected:")) { var d = BlFind(sp, entry.Substring(13)); if (d.Success) sp = sp.Substring(0, d.Index) + SetSelected(d.Value, false) + sp.Substring(d.Index + d.Length); }
            else if (entry.StartsWith("@bl-unselected:")) { var d = BlFind(sp, entry.Substring(15)); if (d.Success) sp = sp.Substring(0, d.Index) + SetSelected(d.Value, true) + sp.Substring(d.Index + d.Length); }
          }
          launcher = launcher.Substring(0, s0) + sp + launcher.Substring(s1);
          File.WriteAllText(BlLauncher, launcher, EncodingOf(BlLauncher));
        }
      }
      // Uses the first @bl-lang marker. 9 is the length of "@bl-lang:".
      string lang = manifest.Find(delegate(string s) { return s.StartsWith("@bl-lang:"); });
      if (lang != null && File.Exists(BlConfigTxt)) {
        string was = lang.Substring(9);
        var lines = File.ReadAllLines(BlConfigTxt, Encoding.UTF8);
        // Only existing Language= lines are rewritten; a line that BlEnable inserted stays, set to
        // the remembered value.
        for (int i = 0; i < lines.Length; i++) if (lines[i].TrimStart('\uFEFF').StartsWith("Language=")) lines[i] = "Language=" + was;
        File.WriteAllLines(BlConfigTxt, lines, EncodingOf(BlConfigTxt));
      }
      Log("bannerlord: launcher and language restored");
    } catch (Exception e) { Log("bannerlord restore error: " + e.Message); }
  }
}

}
