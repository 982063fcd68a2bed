/*
 * Runs the built program end to end as separate mono processes and checks the files, registry
 * values and engine launches it leaves behind. Each test gets its own temporary root with game and
 * home folders. The constructor fills the game folder through the engine's make command and copies
 * Program.exe in, and Dispose deletes the whole root. Mono starts any exe with the game folder as
 * working directory and HOME redirected, so the registry lands as plain files under home.
 * EngineRuns waits on rugp.log because a launch returns before the engine writes its line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// The two jobs as a user runs them: the built Program.exe in a stand-in game folder from stubs/,
// started with mono on the current display, with HOME (registry and log) in a fresh folder.
public class JobTests : IDisposable {
    static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "job-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly string game, home, key;

    public JobTests() {
        game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        // Mono keeps the current-user registry as folders under HOME, and values.xml in this
        // folder holds the patch key's values, so tests read and edit it directly.
        key = Path.Combine(home, ".mono/registry/CurrentUser/software/gamepatch/ayumaniax");
        Assert.Equal(0, Wait(Mono(Path.Combine(bin, "rugp.exe"), "make " + game)));
        File.Copy(Path.Combine(bin, "Program.exe"), Path.Combine(game, "Program.exe"));
    }
    public void Dispose() { Directory.Delete(root, true); }

    Process Mono(string exe, string args) {
        // The exe path is quoted so a temporary path with spaces stays one argument.
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
        psi.UseShellExecute = false;
        psi.WorkingDirectory = game;
        psi.EnvironmentVariables["HOME"] = home;
        return Process.Start(psi);
    }
    static int Wait(Process p) {
        // A run that never exits fails the test after two minutes instead of blocking it.
        Assert.True(p.WaitForExit(120000), "timed out");
        return p.ExitCode;
    }
    string G(string name) { return Path.Combine(game, name); }
    /// <summary>Launch does not wait for the engine, so its log is polled for n lines.</summary>
    string[] EngineRuns(int n) {
        // Polls at most 300 times, 100 ms apart, about 30 seconds. If the log still lacks n lines
        // the caller's assert fails, and a log that never appeared makes the final read throw.
        for (int i = 0; i < 300; i++, System.Threading.Thread.Sleep(100))
            if (File.Exists(G("rugp.log")) && File.ReadAllLines(G("rugp.log")).Length >= n) break;
        return File.ReadAllLines(G("rugp.log"));
    }

    [Fact]
    public void InstallThenLaunch() {
        // A _inmm.dll of this exact size with a backup beside it makes the install put the backup
        // back, as the asserts below show. SETUP.EXE checks that an older installer is moved into
        // _installer_backup.
        File.WriteAllBytes(G("_inmm.dll"), new byte[281088]);
        File.WriteAllText(G("_inmm_orig.dll"), "original loader");
        File.WriteAllText(G("SETUP.EXE"), "old installer");
        Assert.Equal(0, Wait(Mono(G("Program.exe"), "")));

        Assert.True(File.Exists(G("ayucn.dll")));
        Assert.Equal(2055524, new FileInfo(G("pairs.dat")).Length);
        Assert.Equal("original engine dll (stand-in)", File.ReadAllText(G("rvmm.dll.orig")));
        foreach (RioMap.File f in RioMap.Files) Assert.Equal(f.PatchedLen, new FileInfo(G(f.Name)).Length);
        Assert.Contains("cn-3.3", File.ReadAllText(Path.Combine(key, "values.xml")));
        Assert.Equal("original loader", File.ReadAllText(G("_inmm.dll")));
        Assert.False(File.Exists(G("_inmm_orig.dll")));
        Assert.False(File.Exists(G("SETUP.EXE")));
        Assert.True(File.Exists(Path.Combine(game, "_installer_backup", "SETUP.EXE")));
        // One engine start per run: its log line begins with the working folder and a tab,
        // followed by the arguments.
        string run = Assert.Single(EngineRuns(1));
        Assert.StartsWith(game + "\t", run);
        Assert.Contains(";PF:UGPAPP=", run);

        // Run again from outside the game folder, found through the registry's CNDir; a
        // reinstall would empty chars.dat again.
        File.WriteAllText(G("chars.dat"), "kept");
        // The copy in other has no game files beside it. An unchanged chars.dat and a second
        // engine line show that this run only launched.
        string other = Directory.CreateDirectory(Path.Combine(root, "other")).FullName;
        File.Copy(G("Program.exe"), Path.Combine(other, "Program.exe"));
        Assert.Equal(0, Wait(Mono(Path.Combine(other, "Program.exe"), "")));
        Assert.Equal("kept", File.ReadAllText(G("chars.dat")));
        Assert.Equal(2, EngineRuns(2).Length);

        // A new patch version replaces the images that rio files carry from the earlier one.
        string values = Path.Combine(key, "values.xml");
        // Lowering the recorded version to cn-3.2 makes the next run treat the rio images as
        // outdated. The 9 bytes at OrigLen, where the appended data begins, are saved and then
        // overwritten.
        File.WriteAllText(values, File.ReadAllText(values).Replace("cn-3.3", "cn-3.2"));
        RioMap.File rio = RioMap.Files[0];
        byte[] image = new byte[9], after = new byte[9];
        using (FileStream fs = File.Open(G(rio.Name), FileMode.Open)) {
            fs.Position = rio.OrigLen; fs.Read(image, 0, 9);
            fs.Position = rio.OrigLen; fs.Write(Encoding.ASCII.GetBytes("old image"), 0, 9);
        }
        Assert.Equal(0, Wait(Mono(G("Program.exe"), "")));
        using (FileStream fs = File.OpenRead(G(rio.Name))) { fs.Position = rio.OrigLen; fs.Read(after, 0, 9); }
        // The rewrite puts the same bytes back without growing the file past PatchedLen.
        Assert.Equal(image, after);
        Assert.Equal(rio.PatchedLen, new FileInfo(G(rio.Name)).Length);
        Assert.Equal(3, EngineRuns(3).Length);
    }

    [Fact]
    public void UninstallAfterInstall() {
        Assert.Equal(0, Wait(Mono(G("Program.exe"), "")));
        Assert.True(Directory.Exists(key));

        // Answers the confirmation and then the report with Return, as a user would.
        Process p = Mono(G("Program.exe"), "uninstall");
        // Each second the process has not exited, xdotool sends Return to the focused window,
        // answering the confirmation and then the report. After 60 tries Wait allows two more
        // minutes.
        for (int i = 0; i < 60 && !p.WaitForExit(1000); i++)
            Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false }).WaitForExit();
        Assert.Equal(0, Wait(p));

        // Uninstall must cut each rio file back to its original length and put every slot's
        // original offset and size back.
        foreach (RioMap.File f in RioMap.Files) {
            Assert.Equal(f.OrigLen, new FileInfo(G(f.Name)).Length);
            using (BinaryReader r = new BinaryReader(File.OpenRead(G(f.Name))))
                foreach (RioMap.Rec rec in f.Recs) {
                    r.BaseStream.Position = rec.OffsetPos; Assert.Equal(rec.OldOffset, r.ReadInt32());
                    r.BaseStream.Position = rec.SizePos; Assert.Equal(rec.OldSize, r.ReadInt32());
                }
        }
        Assert.Equal("original engine dll (stand-in)", File.ReadAllText(G("rvmm.dll")));
        Assert.DoesNotContain(new[] { "rvmm.dll.orig", "ayucn.dll", "pairs.dat", "chars.dat" }, n => File.Exists(G(n)));
        Assert.False(Directory.Exists(key));
    }
}
