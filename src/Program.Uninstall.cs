/*
 * Decides whether the launcher was started to uninstall and, if so, undoes the patch in the game
 * folder that FindGameDir returns. Uninstall stops if a game process from that folder is running
 * and asks for confirmation before changing anything. It then restores the rio archives, rvmm.dll
 * and, in one case, _inmm.dll from backups, deletes the patch's files and removes three registry
 * trees. Restore and Remove report 1 for done, 0 for nothing to do and -1 for failure, and the
 * caller adds these up into the ok and fail counts shown in the final message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

static partial class Program {

    /// <summary>按程序文件名（含"卸载"/uninstall）或命令行参数 uninstall 判断是否为卸载请求。</summary>
    static bool IsUninstallRequest(string[] args) {
        // The ?? "" keeps the string calls below from hitting null. A file name that contains the
        // Chinese word or "uninstall" in any case is enough on its own, with no arguments needed.
        string exe = Path.GetFileNameWithoutExtension(Application.ExecutablePath) ?? "";
        if (exe.IndexOf("卸载", StringComparison.Ordinal) >= 0) return true;
        if (exe.IndexOf("uninstall", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        foreach (string a in args) {
            if (a == null) continue;
            // Strips leading dashes and slashes, then spaces, then lowercases, so "--Uninstall",
            // "/uninstall" and "UNINSTALL" all match. Any other argument is ignored.
            string v = a.TrimStart('-', '/').Trim().ToLowerInvariant();
            if (v == "uninstall") return true;
        }
        return false;
    }

    static void Uninstall() {
        string game = FindGameDir();
        if (game == null) { Log("uninstall cancel"); return; }
        Log("uninstall game = " + game);

        // Process names are looked up without an extension, so "maniax.exe" minus its last four
        // characters gives "maniax". Both the engine and the game executable are checked.
        foreach (string pn in new string[] { "rugp", GAME_EXE.Substring(0, GAME_EXE.Length - 4) }) {
            try {
                foreach (Process pr in Process.GetProcessesByName(pn)) {
                    string d = null;
                    // MainModule can throw for a process this one may not inspect. In that case d
                    // stays null and the process is ignored rather than blocking the uninstall.
                    try { d = Path.GetDirectoryName(pr.MainModule.FileName); } catch { }
                    // Only a process whose executable sits directly in the game folder counts.
                    // Trailing backslashes are trimmed on both sides, so C:\G\ equals C:\G.
                    if (d != null && string.Equals(d.TrimEnd('\\'), game.TrimEnd('\\'),
                            StringComparison.OrdinalIgnoreCase)) {
                        Log("uninstall abort: game running (" + pn + ")");
                        MessageBox.Show("游戏正在运行，请先退出游戏再卸载。", TITLE,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            } catch { }
        }
        // Any answer but Yes, including closing the box, ends without changes.
        if (MessageBox.Show("确定要卸载翻译补丁吗？\r\n\r\n" +
                "会把 rvmm.dll 还原成原版、把 maniax.rio / Om.rio 里的界面图片还原，\r\n" +
                "并删除 ayucn.dll、随包字体、译文数据与日志。\r\n存档不受影响。",
                TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
            Log("uninstall declined"); return;
        }
        // rvmm.dll：备份还原；_inmm.dll：体积核对为上一代载入器才还原，否则只删备份
        int ok = 0, fail = 0;
        // Runs before the file deletions. Restored rio files add to ok, while a rio file at a
        // length RioRestore does not recognise is skipped without counting.
        RioRestore(game, ref ok, ref fail);  // 界面图片还原（避免孤儿引用）
        foreach (string[] r in new string[][] {
            new string[] { "rvmm.dll.orig", "rvmm.dll" },
        }) {
            int rr = Restore(game, r[0], r[1]);
            // A missing backup returns 0 and changes neither counter.
            if (rr > 0) ok++; else if (rr < 0) fail++;
        }
        if (File.Exists(Path.Combine(game, "_inmm_orig.dll"))) {
            long sz = -1;
            try { sz = new FileInfo(Path.Combine(game, "_inmm.dll")).Length; } catch { }
            // sz stays -1 when _inmm.dll is missing or unreadable, so in that case the backup is
            // deleted instead of restored.
            if (sz == PROXY_SIZE) {
                int rr = Restore(game, "_inmm_orig.dll", "_inmm.dll");
                if (rr > 0) ok++; else if (rr < 0) fail++;
            } else Remove(game, "_inmm_orig.dll");
        }
        foreach (string f in new string[] {
                CN_DLL, DATA_FILE, "chars.dat", "ayucn.log", "ayucn_tick.txt",
                "SourceHanSansSC-Regular.otf", "SourceHanSansSC-LICENSE.txt",
                "quietmsg.dll", "cnpatch.log", "tick.txt" }) {
            // Same tally as above: a file that is already absent returns 0 and adds nothing.
            int rr = Remove(game, f);
            if (rr > 0) ok++; else if (rr < 0) fail++;
        }
        foreach (string k in new string[] { REG_KEY,
                @"Software\relic UGP Applications\age\傾乕僕儏儅僯傾僢僋僗",
                @"Software\relic UGP Applications\age\儅儕乕偺偍偐偨偯偗" }) {
            try {
                bool had;
                // Checked first so that keys which are already gone add nothing to ok.
                // DeleteSubKeyTree with false would not throw for them either.
                using (RegistryKey t = Registry.CurrentUser.OpenSubKey(k)) had = (t != null);
                if (!had) continue;
                Registry.CurrentUser.DeleteSubKeyTree(k, false);
                Log("reg del " + k); ok++;
            } catch (Exception e) { Log("reg del fail " + k + ": " + e.Message); fail++; }
        }
        Log("uninstalled ok=" + ok + " fail=" + fail);
        // Both counts being zero means no backup, patch file, patched rio or registry key was
        // found in this folder.
        if (ok == 0 && fail == 0)
            MessageBox.Show("没有找到需要还原的文件，补丁可能已经卸载过，或者游戏目录不对。\r\n\r\n游戏目录：" + game,
                TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            MessageBox.Show("卸载完成，已还原为原版文件。\r\n\r\n成功 " + ok + " 项" +
                (fail > 0 ? "，失败 " + fail + " 项（文件可能正被游戏或杀毒软件占用）" : "") +
                "\r\n\r\n日志：%LOCALAPPDATA%\\GamePatch\\launcher.log",
                TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>有备份：备份覆盖目标后删备份（幂等）；无备份：保持原状</summary>
    static int Restore(string game, string from, string to) {
        string src = Path.Combine(game, from), dst = Path.Combine(game, to);
        // Without a backup nothing is touched, so a second call after a success returns 0.
        if (!File.Exists(src)) return 0;
        // The copy overwrites the target before the backup is deleted. If the delete throws, the
        // target is already restored, but the call still returns -1 and the backup stays.
        try { File.Copy(src, dst, true); File.Delete(src); Log("restore " + from + " -> " + to); return 1; }
        catch (Exception e) { Log("restore fail " + from + ": " + e.Message); return -1; }
    }

    static int Remove(string game, string name) {
        string f = Path.Combine(game, name);
        // A missing file counts as 0, not as a failure, so deleting twice just returns 0.
        if (!File.Exists(f)) return 0;
        try { File.Delete(f); Log("delete " + name); return 1; }
        catch (Exception e) { Log("delete fail " + name + ": " + e.Message); return -1; }
    }
}
