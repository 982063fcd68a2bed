// Stand-in for the game and its engine (rugp.exe, maniax.exe): a host program that is not rebuilt.
// As the engine it appends its working folder and arguments to rugp.log there, then exits.
// "make DIR" lays out a stand-in game folder: both exes, an original rvmm.dll placeholder and
// maniax.rio / Om.rio at their RioMap original length with the original slot values.
using System;
using System.IO;
using System.Reflection;

static class Game {
    static int Main(string[] args) {
        if (args.Length == 2 && args[0] == "make") { Make(args[1]); return 0; }
        string dir = Environment.CurrentDirectory;
        File.AppendAllText(Path.Combine(dir, "rugp.log"), dir + "\t" + string.Join(" ", args) + "\n");
        return 0;
    }

    static void Make(string dir) {
        Directory.CreateDirectory(dir);
        string self = Assembly.GetExecutingAssembly().Location;
        foreach (string exe in new string[] { "rugp.exe", "maniax.exe" })
            File.Copy(self, Path.Combine(dir, exe), true);
        File.WriteAllText(Path.Combine(dir, "rvmm.dll"), "original engine dll (stand-in)");
        foreach (RioMap.File f in RioMap.Files) {
            // SetLength leaves the file sparse; only the slots are written.
            using (FileStream fs = new FileStream(Path.Combine(dir, f.Name), FileMode.Create)) {
                fs.SetLength(f.OrigLen);
                foreach (RioMap.Rec r in f.Recs) { WriteI32(fs, r.OffsetPos, r.OldOffset); WriteI32(fs, r.SizePos, r.OldSize); }
            }
        }
    }

    static void WriteI32(Stream s, long pos, int v) { s.Position = pos; s.Write(BitConverter.GetBytes(v), 0, 4); }
}
