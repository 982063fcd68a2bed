/*
 * Installs the translation into an existing game folder when needed, then writes the engine's
 * registry profile and starts the engine; Main hands uninstall requests to Uninstall instead. Run
 * finds the folder and lets NeedInstall compare files, sizes and recorded versions. Only then does
 * it extract the embedded payload.zip, rewrite the rio archives' table entries to point at
 * appended images, and record version and folder under REG_KEY. Every launch then runs EnsureFont,
 * Prepare and Launch in that order. Log is the shared side channel: nearly every step writes to
 * launcher.log, and many failures are only logged, not raised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// 翻译补丁的安装器 + 启动器 + 卸载器。
///   · 装文件（幂等），改造 rio 里的界面图片
///   · 写好引擎注册表档案后启动 rugp.exe
///   · 独立运行时执行卸载
/// </summary>
static partial class Program {
    /// <summary>
    /// Also the fallback start target, and, with its last four characters removed, the process name
    /// that Uninstall looks for.
    /// </summary>
    const string GAME_EXE = "maniax.exe";
    const string CN_DLL = "ayucn.dll";
    /// <summary>
    /// Install writes this to both CNVer and RioVer, and NeedInstall reinstalls when either
    /// differs, so changing it forces a reinstall on the next run.
    /// </summary>
    const string CN_VER = "cn-3.3";
    const string ENGINE_EXE = "rugp.exe";
    /// <summary>
    /// Passed as the whole argument string to the engine. The fallback to GAME_EXE passes no
    /// arguments.
    /// </summary>
    const string ENGINE_ARG = ";PF:UGPAPP={age\\アージュマニアックス}";
    const string APP_KEY = @"Software\relic UGP Applications\age\アージュマニアックス";  // 引擎自己写；先写好
    /// <summary>
    /// Holds CNVer, RioVer, RioNote and CNDir, and Uninstall deletes the whole key.
    /// </summary>
    const string REG_KEY = @"Software\GamePatch\AyuManiax";                          // 补丁自己的账本
    const string ROOT_VALUE = "";                   // 游戏根路径 value 名（引擎会规范化尾部 '\\'）
    const string FONT_FILE = "";                     // 随包字体文件名（空则无字体）
    const string FONT_REG = "";

    const string TITLE = "アージュマニアックス 翻译版";
    const string DATA_FILE = "pairs.dat";                     // 译文数据文件，相对游戏目录
    const int  DATA_COUNT = 1;
    const long PROXY_SIZE = 281088L;                  // 上一代载入器 _inmm.dll 的大小
    /// <summary>
    /// NeedInstall requires DATA_FILE to be exactly this many bytes; any other length triggers a
    /// reinstall.
    /// </summary>
    const long PAIRS_SIZE = 2055524L;
    /// <summary>
    /// Matched case-insensitively against each zip entry path. That entry is kept in memory and
    /// never written to the game folder.
    /// </summary>
    const string RIO_ENTRY = "rio_patch.dat";          // 补丁包里界面图片改造数据（内嵌在安装器）

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        // Uninstalls on an uninstall request, else installs as needed and launches; any exception
        // ends up in the log and in an error box.
        bool uninstall = IsUninstallRequest(args);
        try {
            if (uninstall) {
                Log("=== uninstall(standalone) " + Application.ExecutablePath);
                Uninstall();
            } else {
                Log("=== run " + Application.ExecutablePath);
                Run();
            }
        } catch (Exception e) {
            Log("EXCEPTION: " + e);
            // Shows only e.Message; the full exception, stack included, goes to the log just
            // above.
            MessageBox.Show((uninstall ? "卸载失败" : "安装或启动失败") + "：\r\n\r\n" + e.Message,
                TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>按需安装翻译版，然后启动游戏。</summary>
    static void Run() {
        string game = FindGameDir();
        if (game == null) { Log("cancel"); return; }          // 用户取消选择
        Log("game = " + game);

        // When the install is already complete, Run skips straight to the font, registry and
        // launch steps, which run on every launch.
        bool needInstall = NeedInstall(game);
        Log("need install = " + needInstall);
        if (needInstall) {
            // The BusyForm is disposed whether Install finishes or throws. An exception travels on
            // to Main's error box, and the game is not launched.
            using (BusyForm ui = new BusyForm()) {
                ui.Show();
                ui.Set(2, "正在安装翻译版，请稍候…");
                Install(game, ui);
                ui.Hide();
            }
        }
        EnsureFont();
        Prepare(game);
        Launch(game);
    }

    /// <summary>这个目录里有本身游戏吗（exe + rio + 引擎 + dll）。</summary>
    static bool IsGameDir(string dir) {
        // Null or empty input, as from a missing CNDir value, is rejected before any path is
        // built.
        if (string.IsNullOrEmpty(dir)) return false;
        return File.Exists(Path.Combine(dir, GAME_EXE))
            && File.Exists(Path.Combine(dir, "maniax.rio"))
            && File.Exists(Path.Combine(dir, "rvmm.dll"))
            && File.Exists(Path.Combine(dir, ENGINE_EXE));
    }

    /// <summary>
    /// 找游戏目录：安装目录 → 上一层 → 上上层 → 注册表记录 → 让玩家指定：
    /// 安装包里只带补丁文件（embedded payload），游戏目录是玩家自己的那一份。
    /// </summary>
    static string FindGameDir() {
        string dir = Path.GetDirectoryName(Application.ExecutablePath);
        // i runs from 0 to 2, covering the launcher's own folder, its parent and its grandparent.
        // GetDirectoryName returns null at a drive root, which ends the loop early.
        for (int i = 0; i < 3 && !string.IsNullOrEmpty(dir); i++) {
            if (IsGameDir(dir)) return dir;
            dir = Path.GetDirectoryName(dir);
        }
        string saved = null;
        // CNDir is written by Install, so it only helps after an install has completed. Registry
        // errors leave saved as null.
        if (REG_KEY.Length > 0) try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_KEY))
                if (k != null) saved = k.GetValue("CNDir") as string;
        } catch { }
        if (IsGameDir(saved)) return saved;
        // Repeats until a folder passes IsGameDir. Cancel returns null, which Run and Uninstall
        // treat as a quiet stop.
        for (;;) {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.Description = "请选择游戏目录（包含 maniax.exe 的文件夹）";
                if (dlg.ShowDialog() != DialogResult.OK) return null;
                if (IsGameDir(dlg.SelectedPath)) return dlg.SelectedPath;
            }
            MessageBox.Show("这个目录不像是本游戏（缺少 maniax.rio / rvmm.dll），请重新选择。",
                "路径不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>缺任一核心文件 / 大小或版本不符 → 重装（幂等修补）。</summary>
    static bool NeedInstall(string game) {
        // Checks run cheapest first, and the first failed one returns true; an install counts as
        // complete only if it passes all of them.
        if (!File.Exists(Path.Combine(game, CN_DLL))) return true;
        if (!File.Exists(Path.Combine(game, "chars.dat"))) return true;
        string dg = Path.Combine(game, DATA_FILE);
        if (!File.Exists(dg)) return true;                       // 至少第一份在
        // A file that cannot be read counts as the wrong size.
        try { if (new FileInfo(dg).Length != PAIRS_SIZE) return true; } catch { return true; }
        // Scans rvmm.dll for the DLL name as ASCII, ignoring case in the file. An rvmm.dll without
        // that reference, such as a restored original, triggers a reinstall.
        if (!HasAsciiRef(Path.Combine(game, "rvmm.dll"), CN_DLL)) return true;   // 引擎字段指向 ayucn.dll
        // Any registry error also means reinstall.
        if (REG_KEY.Length > 0) try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_KEY)) {
                if (k == null) return true;
                if (k.GetValue("CNVer") as string != CN_VER) return true;
                if (k.GetValue("RioVer") as string != CN_VER) return true;
            }
        } catch { return true; }
        return false;
    }

    /// <summary>数据目录名：补丁包数据带子目录时（如 data_pak）它就是 DATA_FILE 第一段；根目录数据则为空。</summary>
    static string DataDir() {
        // Example: "data_pak\pairs.dat" gives "data_pak". A name with no backslash, or one that
        // starts with a backslash, gives "".
        if (DATA_FILE.Length == 0) return "";
        int i = DATA_FILE.IndexOf('\\');
        return i > 0 ? DATA_FILE.Substring(0, i) : "";
    }

    /// <summary>
    /// Builds the per-user font folder under LocalApplicationData, joined with FONT_FILE.
    /// </summary>
    static string FontPath() {
        return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft\\Windows\\Fonts"), FONT_FILE);
    }

    /// <summary>把随包文件复制进游戏目录；旧版留下的过时文件一并清干净。</summary>
    static void Install(string game, BusyForm ui) {
        ui.Set(3, "正在检查游戏组件…");

        // rvmm.dll 首次安装备份一次；上一代载入器还在则先还原。
        BackupOnce(game, "rvmm.dll", "rvmm.dll.orig");
        // If _inmm.dll has any other size, it is left alone together with its backup.
        if (File.Exists(Path.Combine(game, "_inmm_orig.dll"))) {
            long selfSize = -1;
            try { selfSize = new FileInfo(Path.Combine(game, "_inmm.dll")).Length; } catch { }
            if (selfSize == PROXY_SIZE) {       // 只从上一代载入器升级，绝不还原原版
                int r = Restore(game, "_inmm_orig.dll", "_inmm.dll");
                Log("upgrade: restore _inmm.dll = " + r);
            }
        }
        // Files from earlier builds are deleted before the payload is copied in; missing ones are
        // skipped.
        foreach (string s in new string[] { "quietmsg.dll", "cnpatch.log", "tick.txt" })
            Remove(game, s);
        byte[] rioPatch = null;
        // ZipFile.OpenRead needs a path, so the embedded resource is first copied to a fixed temp
        // file. The finally below deletes it even if extraction throws.
        string zip = Path.Combine(Path.GetTempPath(), "payload_tmp.zip");
        using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
            if (src == null) throw new Exception("程序不完整（缺少内置数据）。");
            using (FileStream fs = File.Create(zip)) src.CopyTo(fs);
        }
        try {
            using (ZipArchive za = ZipFile.OpenRead(zip)) {
                // done counts every entry, including directories and the rio entry, so it ends at
                // exactly total.
                int total = za.Entries.Count, done = 0;
                foreach (ZipArchiveEntry e in za.Entries) {
                    done++;
                    // Zip directory entries end in '/' and carry no data. Folders are created on
                    // demand below.
                    if (e.FullName.EndsWith("/")) continue;
                    // Zip paths use '/', which is converted to the Windows separator, so
                    // "fonts/a.otf" becomes fonts\a.otf under the game folder.
                    string rel = e.FullName.Replace('/', '\\');
                    if (string.Equals(rel, RIO_ENTRY, StringComparison.OrdinalIgnoreCase)) {
                        // 界面图片改造数据：不是游戏文件，读出来稍后在游戏目录里施打
                        using (Stream ss = e.Open())
                        using (MemoryStream ms = new MemoryStream()) { ss.CopyTo(ms); rioPatch = ms.ToArray(); }
                        Log("rio patch data " + rioPatch.Length + " bytes");
                        continue;
                    }
                    string dst = Path.Combine(game, rel);
                    // For a root-level entry this is the game folder itself, which already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    using (Stream ss = e.Open())
                    using (FileStream fs = File.Create(dst)) ss.CopyTo(fs);
                    // Progress maps entries onto 5 to 90. With total 10, done 3 gives 5 + 255/10 =
                    // 30, and done 10 gives 90. Only every third entry and the last one update the
                    // form.
                    if (done % 3 == 0 || done == total)
                        ui.Set(5 + done * 85 / total, "正在安装翻译版…（" + done + "/" + total + "）");
                }
            }
        } finally { try { File.Delete(zip); } catch { } }

        ui.Set(88, "正在替换界面图片…");
        // Runs after extraction. A payload without RIO_ENTRY yields "无数据" and leaves the rio files
        // untouched. Otherwise rio files that carry a patch are restored first, so the new one
        // applies to the original.
        int restored = 0, unrestored = 0;
        if (rioPatch != null) RioRestore(game, ref restored, ref unrestored);
        // Returns a short status text, which is stored as RioNote. The version values below are
        // written whatever this text says.
        string rioNote = RioInstall(game, rioPatch);
        Log("rio patch: " + rioNote);

        ui.Set(96, "正在写入游戏路径…");
        // Written last, so version values are only recorded once extraction and rio patching have
        // run without an exception.
        if (REG_KEY.Length > 0)
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_KEY)) {
                k.SetValue("CNVer", CN_VER, RegistryValueKind.String);
                k.SetValue("RioVer", CN_VER, RegistryValueKind.String);
                k.SetValue("RioNote", rioNote, RegistryValueKind.String);  // 界面图片改造结果（调试用）
                k.SetValue("CNDir", game, RegistryValueKind.String);   // 让下次运行时知道游戏在哪
            }
        ui.Set(100, "安装完成，正在启动游戏…");
    }

    // ---- 安装补丁：Rio 改造 ------------------------------------------------

    static int ReadI32(Stream s, long pos) {
        // Stream.Read may return fewer bytes than asked, so it loops until four are read. Running
        // out of file throws EndOfStreamException, which PatchOne turns into "失败". BitConverter
        // reads in machine byte order.
        s.Position = pos;
        byte[] b = new byte[4];
        int r = 0;
        while (r < 4) { int n = s.Read(b, r, 4 - r); if (n <= 0) throw new EndOfStreamException(); r += n; }
        return BitConverter.ToInt32(b, 0);
    }
    /// <summary>
    /// Overwrites four bytes in place in machine byte order, the same order ReadI32 reads.
    /// </summary>
    static void WriteI32(Stream s, long pos, int v) { s.Position = pos; byte[] b = BitConverter.GetBytes(v); s.Write(b, 0, 4); }

    /// <summary>解析 rio_patch.dat 的头，逐个文件改造。返回摘要（调试用）。</summary>
    static string RioInstall(string game, byte[] dat) {
        if (dat == null) return "无数据";
        // Header layout: eight ASCII bytes "RIOPATCH", two bytes not read here, then a 16-bit file
        // count at offset 10. Entries start at offset 12.
        if (dat.Length < 12 || Encoding.ASCII.GetString(dat, 0, 8) != "RIOPATCH") return "数据损坏";
        int count = BitConverter.ToUInt16(dat, 10);
        int p = 12;
        StringBuilder sb = new StringBuilder();
        for (int fi = 0; fi < count; fi++) {
            // Each file entry holds a 16-bit name length, the UTF-8 name, a 16-bit record count,
            // then the records.
            int nameLen = BitConverter.ToUInt16(dat, p); p += 2;
            string name = Encoding.UTF8.GetString(dat, p, nameLen); p += nameLen;
            int nRecs = BitConverter.ToUInt16(dat, p); p += 2;
            RioRec[] recs = new RioRec[nRecs];
            for (int i = 0; i < nRecs; i++) {
                RioRec r = new RioRec();
                // Each record is five 32-bit fields followed by BlobLen image bytes, and BlobOff
                // points into dat at those bytes. Example: a record at p = 50 with BlobLen 100 has
                // BlobOff 70, and the next record starts at 170.
                r.OffsetPos = BitConverter.ToInt32(dat, p);
                r.SizePos = BitConverter.ToInt32(dat, p + 4);
                r.OldOffset = BitConverter.ToInt32(dat, p + 8);
                r.OldSize = BitConverter.ToInt32(dat, p + 12);
                r.BlobLen = BitConverter.ToInt32(dat, p + 16);
                r.BlobOff = p + 20;
                p += 20 + r.BlobLen;
                recs[i] = r;
            }
            // Each file's result is added to a space-separated summary, such as "maniax.rio=ok
            // Om.rio=缺失".
            sb.Append(name).Append('=').Append(PatchOne(game, name, recs, dat)).Append(' ');
        }
        return sb.ToString().Trim();
    }

    static string PatchOne(string game, string name, RioRec[] recs, byte[] dat) {
        string path = Path.Combine(game, name);
        if (!File.Exists(path)) return "缺失";
        // 先定位文件描述：这份 rio 改造的"原版基准"由 RioMap 提供
        RioMap.File def = null;
        // There is no break, so if several entries share the name, the last one wins.
        foreach (RioMap.File f in RioMap.Files) if (f.Name == name) { def = f; }
        if (def == null) return "无槽位表";
        try {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {
                // Only a file at its original length is patched. An already patched file stops
                // here, which is why Install restores first.
                if (fs.Length != def.OrigLen) return "大小不符";       // 非原版 rio，拒绝触碰
                int matched = 0;
                foreach (RioRec r in recs)
                    if (ReadI32(fs, r.OffsetPos) == r.OldOffset && ReadI32(fs, r.SizePos) == r.OldSize) matched++;
                if (matched != recs.Length) return "TOC不符(" + matched + "/" + recs.Length + ")";
                // New images are appended after the original data, so the existing bytes stay
                // intact and restoring can simply truncate.
                fs.Seek(0, SeekOrigin.End);
                // All blobs are written before any table entry changes, so the table still points
                // at the original images if appending fails. NewOffset is the end position cast to
                // int, so the file has to stay below 2 GB.
                foreach (RioRec r in recs) { r.NewOffset = (int)fs.Position; fs.Write(dat, r.BlobOff, r.BlobLen); }
                // Each entry now points at its appended blob, with the blob's length as its size.
                foreach (RioRec r in recs) { WriteI32(fs, r.OffsetPos, r.NewOffset); WriteI32(fs, r.SizePos, r.BlobLen); }
                fs.Flush();
                Log("rio patched " + name + " -> " + fs.Length + " bytes");
                return "ok";
            }
        } catch (Exception e) { Log("rio patch fail " + name + ": " + e.Message); return "失败"; }
    }

    /// <summary>卸载：把已改造的 rio 还原成原版（还原 TOC 并截掉追加的图片）。</summary>
    static void RioRestore(string game, ref int ok, ref int fail) {
        foreach (RioMap.File def in RioMap.Files) {
            string path = Path.Combine(game, def.Name);
            if (!File.Exists(path)) continue;
            long len = -1; try { len = new FileInfo(path).Length; } catch { }
            // A file already at its original length is skipped and not counted.
            if (len == def.OrigLen) continue;
            // Only the exact patched length from RioMap is reverted. Any other length is logged
            // and left alone, counting as neither ok nor fail.
            if (len != def.PatchedLen) { Log("rio restore skip " + def.Name + " len=" + len); continue; }
            try {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {
                    // The old offsets and sizes come from RioMap, not from rio_patch.dat, so
                    // restoring needs no payload.
                    foreach (RioMap.Rec r in def.Recs) { WriteI32(fs, r.OffsetPos, r.OldOffset); WriteI32(fs, r.SizePos, r.OldSize); }
                    // Truncating to OrigLen drops everything PatchOne appended.
                    fs.SetLength(def.OrigLen);
                    fs.Flush();
                }
                Log("rio restored " + def.Name + " -> " + def.OrigLen);
                ok++;
            } catch (Exception e) { Log("rio restore fail " + def.Name + ": " + e.Message); fail++; }
        }
    }

    static void BackupOnce(string game, string name, string backup) {
        string p = Path.Combine(game, name), b = Path.Combine(game, backup);
        // An existing backup is never replaced, and a missing source is not an error.
        if (File.Exists(b) || !File.Exists(p)) return;
        // Passing false also keeps a backup that appears between the check and the copy; failures
        // are only logged.
        try { File.Copy(p, b, false); Log("backup " + name + " -> " + backup); }
        catch (Exception e) { Log("backup fail " + name + ": " + e.Message); }
    }

    static bool HasAsciiRef(string path, string needle) {
        try {
            if (!File.Exists(path)) return false;
            // Reads the whole file into memory and does a plain byte-by-byte search. Any I/O error
            // yields false.
            byte[] bytes = File.ReadAllBytes(path);
            byte[] pat = Encoding.ASCII.GetBytes(needle);
            for (int i = 0; i + pat.Length <= bytes.Length; i++) {
                int j = 0;
                for (; j < pat.Length; j++) {
                    // Only the file's byte is lowercased (A-Z to a-z), so the needle must be
                    // lowercase ASCII. For example, "AYUCN.DLL" in the file matches "ayucn.dll".
                    byte b = bytes[i + j]; if (b >= 65 && b <= 90) b += 32;
                    if (b != pat[j]) break;
                }
                if (j == pat.Length) return true;
            }
        } catch { }
        return false;
    }

    /// <summary>装随包字体并登记到当前用户；GDI/DirectWrite 枚举字体时会读 Fonts 注册表子项，且 per-user 安装无需 HKLM 权限</summary>
    static void EnsureFont() {
        if (FONT_FILE.Length == 0) return;                // 随包字体未启用
        string dst = FontPath();
        // If the font file is already in place, this only makes sure it is registered, without
        // extracting again.
        if (File.Exists(dst)) { RegisterFont(dst); return; }
        // Uses its own temp name so it cannot collide with Install's payload copy. A missing
        // resource or font entry returns quietly.
        string zip = Path.Combine(Path.GetTempPath(), "font_tmp.zip");
        using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
            if (src == null) return;
            using (FileStream fs = File.Create(zip)) src.CopyTo(fs);
        }
        try {
            using (ZipArchive za = ZipFile.OpenRead(zip)) {
                ZipArchiveEntry fe = za.GetEntry(FONT_FILE);
                if (fe == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                fe.ExtractToFile(dst, true);
            }
            Log("font extracted");
            InstallFont(dst);
        } finally { try { File.Delete(zip); } catch { } }
    }

    /// <summary>per-user 字体安装：Fonts 注册表 + AddFontResourceEx + WM_FONTCHANGE</summary>
    static void InstallFont(string dst) {
        // Drops any earlier load of the same file first, so the fresh copy is the one added; a
        // failure here is ignored.
        try { RemoveFontResourceExW(dst, 0, IntPtr.Zero); } catch { }
        // The value name is FONT_FILE and the data is the full path, under the per-user Fonts key.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
            k.SetValue(FONT_FILE, dst, RegistryValueKind.String);
        AddFontResourceExW(dst, 0, IntPtr.Zero);
        IntPtr r;
        // Broadcasts WM_FONTCHANGE (0x001D) to all top-level windows (HWND_BROADCAST, 0xFFFF) with
        // SMTO_ABORTIFHUNG and a 1000 ms timeout, so a hung window cannot stall the launcher.
        SendMessageTimeout(new IntPtr(0xFFFF), 0x001D, IntPtr.Zero, IntPtr.Zero, 0x0002, 1000, out r);
    }

    static void RegisterFont(string dst) {
        try {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts")) {
                // Does nothing when a non-empty value already exists, so repeated launches neither
                // re-add the resource nor broadcast again. All errors are swallowed.
                if (string.IsNullOrEmpty(k.GetValue(FONT_FILE) as string)) {
                    k.SetValue(FONT_FILE, dst, RegistryValueKind.String);
                    AddFontResourceExW(dst, 0, IntPtr.Zero);
                    IntPtr r;
                    SendMessageTimeout(new IntPtr(0xFFFF), 0x001D, IntPtr.Zero, IntPtr.Zero, 0x0002, 1000, out r);
                }
            }
        } catch { }
    }

    /// <summary>启动前收尾：清残留文件、按需种下游戏档案、按需设 DPI</summary>
    static void Prepare(string game) {
        // Runs on every launch, whether or not Install ran this time.
        MoveInstallerLeftovers(game);
        SeedRegistry(game);
        EngineFix(game);

        if (REG_KEY.Length > 0)
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_KEY)) {
                for (int i = 0; i < REG_DEFAULTS.GetLength(0); i++)   // 缺省值：只在没有时写入，已有的不动
                    if (k.GetValue(REG_DEFAULTS[i, 0]) == null)
                        k.SetValue(REG_DEFAULTS[i, 0], REG_DEFAULTS[i, 1], RegistryValueKind.String);
                if (ROOT_VALUE.Length > 0)                                    // 补丁自己记的游戏路径
                    k.SetValue(ROOT_VALUE, game.TrimEnd('\\') + "\\", RegistryValueKind.String);
            }

        // Each listed exe gets an AppCompatFlags Layers value named by its full path in the game
        // folder; an existing value is overwritten.
        if (DPI_EXES.Length > 0) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers")) {
                foreach (string exe in DPI_EXES)
                    k.SetValue(Path.Combine(game, exe), "~ HIGHDPIAWARE", RegistryValueKind.String);
            }
        }
    }

    /// <summary>上一版本装剩在游戏根目录里的旧安装器文件：用不上了，安静地挪进 _installer_backup 子目录</summary>
    static void MoveInstallerLeftovers(string game) {
        // Errors for single files and for the whole step are swallowed, so leftovers never stop a
        // launch.
        try {
            string backup = Path.Combine(game, "_installer_backup");
            bool made = false;
            foreach (string f in INSTALLER_LEFTOVERS) {
                string p = Path.Combine(game, f);
                if (!File.Exists(p)) continue;
                // The backup folder is only created once a leftover is actually present.
                if (!made) { Directory.CreateDirectory(backup); made = true; }
                string dest = Path.Combine(backup, f);
                try {
                    if (File.Exists(dest)) File.Delete(p);   // 备份目录已有同名，留最早那份
                    else File.Move(p, dest);
                    Log("moved installer leftover: " + f);
                } catch { }
            }
        } catch { }
    }

    /// <summary>把引擎的注册表档案复制到另一组键名下，并写入 Installation 路径</summary>
    static void EngineFix(string game) {
        // Copies APP_KEY as it stands now; Prepare seeds it just before.
        MirrorKey(APP_KEY, @"Software\relic UGP Applications\age\傾乕僕儏儅僯傾僢僋僗");
        // The second copy works the same way and happens only if its source key exists; otherwise
        // MirrorKey logs and returns.
        MirrorKey(@"Software\relic UGP Applications\age\マリーのおかたづけ", @"Software\relic UGP Applications\age\儅儕乕偺偍偐偨偯偗");

        try {
            // Written even when the mirror found no source, because CreateSubKey builds the whole
            // path. Points this profile at Om.rio in the game folder.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                    @"Software\relic UGP Applications\age\儅儕乕偺偍偐偨偯偗\Installation")) {
                k.SetValue("strAbsolutePath", game.TrimEnd('\\') + "\\", RegistryValueKind.String);
                k.SetValue("strObjectOcean", Path.Combine(game, "Om.rio"), RegistryValueKind.String);
                k.SetValue("bInstalled", 1, RegistryValueKind.DWord);
            }
            Log("ordermary keys ok");
        } catch (Exception e) { Log("ordermary fail: " + e.Message); }
    }

    /// <summary>把一整棵注册表子树克隆到另一个位置（只克隆当时存在的）</summary>
    static void MirrorKey(string srcPath, string dstPath) {
        try {
            using (RegistryKey src = Registry.CurrentUser.OpenSubKey(srcPath)) {
                if (src == null) { Log("no src key " + srcPath); return; }
                using (RegistryKey dst = Registry.CurrentUser.CreateSubKey(dstPath)) {
                    foreach (string name in src.GetValueNames())
                        dst.SetValue(name, src.GetValue(name), src.GetValueKind(name));
                    foreach (string sub in src.GetSubKeyNames())
                        MirrorKey(srcPath + "\\" + sub, dstPath + "\\" + sub);
                }
                Log("mirror key ok " + srcPath);
            }
        } catch (Exception e) { Log("mirror fail " + srcPath + ": " + e.Message); }
    }

    /// <summary>
    /// 启动游戏引擎（rugp.exe + 应用参数）；缺引擎时回退 maniax.exe。
    /// </summary>
    static void Launch(string game) {
        string engine = Path.Combine(game, ENGINE_EXE);
        string arg = ENGINE_ARG;
        if (!File.Exists(engine)) {
            engine = Path.Combine(game, GAME_EXE);
            arg = null;
            Log("rugp.exe 缺失，回退 maniax.exe");
        }
        // This exception reaches Main's error box.
        if (!File.Exists(engine)) throw new Exception("找不到 rugp.exe / maniax.exe，安装可能未完成。");
        ProcessStartInfo psi = new ProcessStartInfo(engine);
        if (arg != null) psi.Arguments = arg;
        // Relative paths resolve against the game folder. The launcher starts the process and does
        // not wait for it.
        psi.WorkingDirectory = game;
        psi.UseShellExecute = false;
        Process.Start(psi);
        Log("launched " + engine + (arg == null ? "" : " " + arg));
    }

    /// <summary>写好引擎读取的注册表设定；用户设置（rvmmUISettings）只在首次运行时写入</summary>
    static void SeedRegistry(string game) {
        try {
            // Trimmed once so that every path built below gets exactly one separator.
            string g = game.TrimEnd('\\');
            // Everything outside rvmmUISettings is rewritten on each launch, so values changed by
            // hand in those subkeys are reset.
            using (RegistryKey app = Registry.CurrentUser.CreateSubKey(APP_KEY)) {
                Str(app, "Installation", "strAbsolutePath", g + "\\");
                Str(app, "Installation", "strObjectOcean", g + "\\maniax.rio"); Dword(app, "Installation", "bInstalled", 1);
                Str(app, "InstallFont", "ＭＳ Ｐゴシック%#16%$-B%$-A", "maniax.rio\\ＭＳ Ｐゴシック20BA.5RF");
                Str(app, "InstallFont", "ＭＳ Ｐゴシック%#16%$-B", "maniax.rio\\ＭＳ Ｐゴシック16B.5RF");
                Str(app, "PeculiarToTheApp", "strTheAppName", "アージュマニアックス");
                Str(app, "PeculiarToTheApp", "strStandardFont", "ＭＳ Ｐゴシック%#20%$-B%$-A");
                Str(app, "PeculiarToTheApp", "strLowSpecFont", "ＭＳ Ｐゴシック%#16%$-B");
                Str(app, "rUGPBasic", "strRugpPluginFolder", g + "\\Plugins");
                Dword(app, "rUGPBasic", "nRugpVersion", 5300);                    // 声明 UGP 5.3
                Dword(app, "rvmmBoxSettings", "nWndFrameLevel", 0);
                Dword(app, "rvmmBoxSettings", "nWndBaseRatioSrc", 192);
                Dword(app, "rvmmBoxSettings", "nWndBaseRatioDst", 6);
                Dword(app, "rvmmBoxSettings", "nWndBaseColor1", 2105504);
                Dword(app, "rvmmBoxSettings", "nWndBaseColor2", 12632319);
                Dword(app, "rvmmBoxSettings", "nWndBaseGradation", 1);
                Dword(app, "rvmmBoxSettings", "nFontBlank", 2);
                Dword(app, "rvmmBoxSettings", "nFontRowMargin", 4);
                Dword(app, "rvmmBoxSettings", "nWndTopMargin", 8);
                Dword(app, "rvmmBoxSettings", "nWndBottomMargin", 8);
                Dword(app, "rvmmBoxSettings", "nWndLeftMargin", 8);
                Dword(app, "rvmmBoxSettings", "nWndRightMargin", 8);
                Dword(app, "rvmmBoxSettings", "nMainFontColor", 16777215);
                Dword(app, "rvmmBoxSettings", "nSelectedFontColor", 8425664);
                Str(app, "rvmmInstallation", "strFontCachePath", g + "\\");
                Str(app, "rvmmInstallation", "strVirtuaRegistryAbsolutePath", g + "\\Vmreg\\");
                Dword(app, "rvmmPeculiarToTheApp", "bCanSettingWindow", 0);
                Dword(app, "rvmmPeculiarToTheApp", "bCanSettingFont", 1);
                Dword(app, "rvmmPeculiarToTheApp", "bPageOverNext", 0);
                Str(app, "rvmmPeculiarToTheApp", "strStandardFont", "");
                Str(app, "rvmmPeculiarToTheApp", "strLowSpecFont", "");
                bool seeded;
                // Whether the subkey exists is all that decides. Once it exists, none of the
                // values below are written again, even missing ones.
                using (RegistryKey ui = app.OpenSubKey("rvmmUISettings")) seeded = (ui != null);
                if (!seeded) {
                    Str(app, "rvmmUISettings", "strMainFont", "ＭＳ Ｐゴシック%#20%$-B%$-A");
                    Dword(app, "rvmmUISettings", "dwMainFontStyle", 5);
                    Dword(app, "rvmmUISettings", "bFullScreen", 0);
                    Dword(app, "rvmmUISettings", "nWindowSize", 3);
                    Dword(app, "rvmmUISettings", "nFaceWindowSize", 3);
                    Dword(app, "rvmmUISettings", "isBgm", 1);
                    Dword(app, "rvmmUISettings", "isEffect", 1);
                    Dword(app, "rvmmUISettings", "nVoiceLevel", 1);
                    Dword(app, "rvmmUISettings", "nLayeredEffect", 1);
                    Dword(app, "rvmmUISettings", "nSeenMsgSkip", 1);
                    Dword(app, "rvmmUISettings", "bMouseTrace", 1);
                    Dword(app, "rvmmUISettings", "nTextSpeed", 60);
                    Log("seed default settings (first run)");
                }
            }
            // Runs only if all the writes above succeeded. An exception skips it and is logged as
            // seed fail.
            SeedInmm();
            Log("seed ok " + game);
        } catch (Exception e) { Log("seed fail: " + e.Message); }
    }
    static void Str(RegistryKey app, string sub, string name, string val) {
        // CreateSubKey opens or creates sub under app, so callers need not create subkeys first.
        using (RegistryKey k = app.CreateSubKey(sub)) k.SetValue(name, val, RegistryValueKind.String);
    }
    static void Dword(RegistryKey app, string sub, string name, int val) {
        using (RegistryKey k = app.CreateSubKey(sub)) k.SetValue(name, val, RegistryValueKind.DWord);
    }
    static void SeedInmm() {
        // The whole tree is seeded only when this key is absent; the Player subkey below is not
        // checked on its own.
        using (RegistryKey old = Registry.CurrentUser.OpenSubKey(@"Software\irori\_inmm.dll"))
            if (old != null) return;  // 已有用户设定，绝不覆盖
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\irori\_inmm.dll")) {
            k.SetValue("Version", 568, RegistryValueKind.DWord);
            k.SetValue("_inmmserv", ".\\_inmmserv.exe", RegistryValueKind.String);
            k.SetValue("WA_Path", "", RegistryValueKind.String);
            k.SetValue("WA_Hide", 0, RegistryValueKind.DWord);
            k.SetValue("WA_SkipWaveOutCheck", 0, RegistryValueKind.DWord);
            k.SetValue("SMX_Path", "", RegistryValueKind.String);
            k.SetValue("SMX_Hide", 0, RegistryValueKind.DWord);
            k.SetValue("DCDP_Path", "", RegistryValueKind.String);
            k.SetValue("DCDP_Hide", 0, RegistryValueKind.DWord);
            k.SetValue("DCDP_SkipWaveOutCheck", 0, RegistryValueKind.DWord);
            k.SetValue("DCDP_EmulatePositionFunc", 1, RegistryValueKind.DWord);
            k.SetValue("Lilith_Path", "", RegistryValueKind.String);
            k.SetValue("Lilith_Hide", 0, RegistryValueKind.DWord);
            k.SetValue("ErrDispLevel", 2, RegistryValueKind.DWord);
            k.SetValue("ErrLogLevel", 3, RegistryValueKind.DWord);
            k.SetValue("LogName", "_inmm.log", RegistryValueKind.String);
            k.SetValue("NoticeLogged", 1, RegistryValueKind.DWord);
            k.SetValue("SE_Priority", 1, RegistryValueKind.DWord);
            k.SetValue("Enabled", 1, RegistryValueKind.DWord);
        }
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\irori\_inmm.dll\Player")) {
            k.SetValue("FileMask0", "*.wav", RegistryValueKind.String);
            k.SetValue("Player0", 6, RegistryValueKind.DWord);
            k.SetValue("FileMask1", "*.mp3", RegistryValueKind.String);
            k.SetValue("Player1", 6, RegistryValueKind.DWord);
            k.SetValue("FileMask2", "*.mid|*.rmi", RegistryValueKind.String);
            k.SetValue("Player2", 1, RegistryValueKind.DWord);
            k.SetValue("FileMask3", "", RegistryValueKind.String);
            k.SetValue("Player3", 0, RegistryValueKind.DWord);
            k.SetValue("FileMask4", "", RegistryValueKind.String);
            k.SetValue("Player4", 0, RegistryValueKind.DWord);
            k.SetValue("FileMask5", "", RegistryValueKind.String);
            k.SetValue("Player5", 0, RegistryValueKind.DWord);
            k.SetValue("default", 2, RegistryValueKind.DWord);
            k.SetValue("cdplayer", 1, RegistryValueKind.DWord);
            k.SetValue("cddrive", 0, RegistryValueKind.DWord);
        }
        Log("seed _inmm ok");
    }

    static void Log(string s) {
        try {
            // Opens, appends and closes the log on every call, with a timestamp prefix. Any
            // failure is swallowed, so logging cannot abort the launcher.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GamePatch");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n");
        } catch { }
    }

    // ---- Win32 -------------------------------------------------------------

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern int AddFontResourceExW(string name, uint fl, IntPtr res);
    /// <summary>
    /// Every call site passes 0 for the flags and a null reserved pointer, the same as for
    /// AddFontResourceExW.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern bool RemoveFontResourceExW(string name, uint fl, IntPtr res);
    /// <summary>
    /// Used only for the font-change broadcast, and the result out-parameter is ignored.
    /// </summary>
    [DllImport("user32.dll")] static extern int SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr res);

    /// <summary>上一版本装剩下的旧安装器文件。</summary>
    static readonly string[] INSTALLER_LEFTOVERS = { "_SETUP.DLL", "_SETUP.LIB", "_INST32I.EX_", "_ISDEL.EXE", "SETUP.EXE", "SETUP.INS", "SETUP.PKG", "AUTORUN.EXE", "AUTORUN.INF", "AUTORUN.ICO" };
    /// <summary>补丁种下的缺省档（只在没有时写，已有档绝不覆盖）。</summary>
    static readonly string[,] REG_DEFAULTS = new string[0, 2];
    /// <summary>需要 DPI 感知的可执行文件（写一次兼容性标记）。</summary>
    static readonly string[] DPI_EXES = { };

    /// <summary>界面图片改造的 rio 记录（运行时解析 rio_patch.dat 得出）</summary>
    class RioRec { public int OffsetPos, SizePos, OldOffset, OldSize, BlobOff, BlobLen, NewOffset; }
}
