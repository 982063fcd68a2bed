/*
 * Calls the program's private static methods by reflection against a fresh temporary folder and
 * checks one rule at a time: how rio patch data is refused or matched against the files, when
 * restore leaves a file alone, which parts make an install needed and which arguments count as an
 * uninstall request. RioData builds patch data for a given file name and records.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Xunit;

// The rules the jobs rest on, through the program's own methods.
public class RuleTests : IDisposable {
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Program is found by name through RioMap's assembly. For ref parameters, Invoke writes the
    /// final values back into the passed args array.
    /// </summary>
    static readonly Type program = typeof(RioMap).Assembly.GetType("Program");
    static object Call(string name, params object[] args) {
        return program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }
    static object Const(string name) { return program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }

    /// <summary>rio_patch.dat with one file and its RioMap records, each with an 8-byte blob.</summary>
    static byte[] RioData(string name, RioMap.Rec[] recs) {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        // Layout: the eight-byte RIOPATCH magic, two ushort fields set to 1, the name as a ushort
        // length and UTF-8 bytes, a ushort record count, then per record its four RioMap values,
        // an int blob length of 8 and eight zero bytes.
        w.Write(Encoding.ASCII.GetBytes("RIOPATCH")); w.Write((ushort)1); w.Write((ushort)1);
        byte[] nb = Encoding.UTF8.GetBytes(name);
        w.Write((ushort)nb.Length); w.Write(nb); w.Write((ushort)recs.Length);
        foreach (RioMap.Rec r in recs) {
            w.Write(r.OffsetPos); w.Write(r.SizePos); w.Write(r.OldOffset); w.Write(r.OldSize); w.Write(8);
            w.Write(new byte[8]);
        }
        return ms.ToArray();
    }

    [Fact]
    public void RioInstallRefusesMissingOrBrokenData() {
        // Null data, data too short for a header and a wrong magic each come back as a result
        // string rather than an exception.
        Assert.Equal("无数据", Call("RioInstall", dir, null));
        Assert.Equal("数据损坏", Call("RioInstall", dir, new byte[5]));
        Assert.Equal("数据损坏", Call("RioInstall", dir, Encoding.ASCII.GetBytes("RIOPATCX\0\0\0\0")));
    }

    [Fact]
    public void PatchOneTouchesOnlyTheOriginalFile() {
        RioMap.File om = RioMap.Files[1];
        byte[] dat = RioData(om.Name, om.Recs);
        string path = Path.Combine(dir, om.Name);
        // With no file on disk the result names the file and its missing state.
        Assert.Equal("Om.rio=缺失", Call("RioInstall", dir, dat));

        using (FileStream fs = File.Create(path)) fs.SetLength(om.OrigLen - 1);
        // A length one byte short is refused and the file keeps that length.
        Assert.Equal("Om.rio=大小不符", Call("RioInstall", dir, dat));
        Assert.Equal(om.OrigLen - 1, new FileInfo(path).Length);

        // Every slot but the last holds its original value.
        using (FileStream fs = File.Create(path)) {
            fs.SetLength(om.OrigLen);
            BinaryWriter w = new BinaryWriter(fs);
            for (int i = 0; i < om.Recs.Length - 1; i++) {
                fs.Position = om.Recs[i].OffsetPos; w.Write(om.Recs[i].OldOffset);
                fs.Position = om.Recs[i].SizePos; w.Write(om.Recs[i].OldSize);
            }
        }
        byte[] before = File.ReadAllBytes(path);
        // One slot off is enough to refuse the whole file, reported as matched/total slots. The
        // bytes stay as they were, so a partial match writes nothing.
        Assert.Equal("Om.rio=TOC不符(37/38)", Call("RioInstall", dir, dat));
        Assert.Equal(before, File.ReadAllBytes(path));

        File.WriteAllText(Path.Combine(dir, "x.rio"), "");
        // A name RioMap does not list is refused even though the file exists.
        Assert.Equal("x.rio=无槽位表", Call("RioInstall", dir, RioData("x.rio", om.Recs)));
    }

    [Fact]
    public void RioRestoreLeavesOtherLengthsAlone() {
        RioMap.File om = RioMap.Files[1];
        string path = Path.Combine(dir, om.Name);
        // A file one byte longer than the original is left untouched. With maniax.rio absent
        // nothing is counted, and args[1] and args[2] carry the ref counters back as 0.
        using (FileStream fs = File.Create(path)) fs.SetLength(om.OrigLen + 1);
        object[] args = { dir, 0, 0 };
        Call("RioRestore", args);
        Assert.Equal(om.OrigLen + 1, new FileInfo(path).Length);
        Assert.Equal(new object[] { 0, 0 }, new[] { args[1], args[2] });
    }

    [Fact]
    public void NeedInstallUntilEveryPartIsCurrent() {
        // NeedInstall stays true while any part is missing or stale: ayucn.dll, chars.dat, a
        // pairs.dat of exactly PAIRS_SIZE bytes, an rvmm.dll holding the text written below, and
        // both CNVer and RioVer in the registry equal to CN_VER.
        Func<bool> need = () => (bool)Call("NeedInstall", dir);
        Assert.True(need());
        File.WriteAllText(Path.Combine(dir, "ayucn.dll"), "");
        Assert.True(need());
        File.WriteAllText(Path.Combine(dir, "chars.dat"), "");
        Assert.True(need());
        long size = (long)Const("PAIRS_SIZE");
        File.WriteAllBytes(Path.Combine(dir, "pairs.dat"), new byte[size - 1]);
        Assert.True(need());
        File.WriteAllBytes(Path.Combine(dir, "pairs.dat"), new byte[size]);
        File.WriteAllText(Path.Combine(dir, "rvmm.dll"), "original");
        Assert.True(need());
        File.WriteAllText(Path.Combine(dir, "rvmm.dll"), "..AYUCN.DLL..");
        string key = (string)Const("REG_KEY"), ver = (string)Const("CN_VER");
        // The real current-user key is cleared first and deleted again in finally, so no state
        // leaks between runs.
        Registry.CurrentUser.DeleteSubKeyTree(key, false);
        Assert.True(need());
        try {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) { k.SetValue("CNVer", ver); k.SetValue("RioVer", "old"); }
            Assert.True(need());
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("RioVer", ver);
            Assert.False(need());
        } finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
    }

    [Fact]
    public void UninstallRequestForms() {
        // Wrapping the array in object[] passes it as one argument instead of spreading it as
        // params.
        Func<string[], bool> req = a => (bool)Call("IsUninstallRequest", new object[] { a });
        Assert.False(req(new string[0]));
        Assert.True(req(new string[] { "uninstall" }));
        Assert.True(req(new string[] { "x", "--UNINSTALL" }));
        Assert.True(req(new string[] { "/Uninstall " }));
        // Matching is on the whole trimmed word: a null entry is skipped, and uninstaller or
        // un-install do not count.
        Assert.False(req(new string[] { null, "uninstaller", "un-install" }));
    }
}
