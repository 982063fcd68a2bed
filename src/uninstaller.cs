/*
 * Provides a small progress dialog and a fixed table of per-file patch records. BusyForm sizes its
 * window and controls from the screen DPI when it is built. It exposes Set, which a caller invokes
 * repeatedly during long work on the UI thread to move the bar and change the message. RioMap
 * holds one File entry per archive name, each with an original length, a patched length and an
 * array of Rec rows. The table is built once by a static field initializer.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

// ===== 忙碌窗口 =====
// 安装/卸载时弹出：提示 + 进度条；进度通过 Set() 实时更新。
internal class BusyForm : Form {
    private Label lbl;
    private ProgressBar bar;

    public BusyForm() {
        // 高 DPI 适配：根据当前屏幕 DPI 计算缩放系数，
        // 让窗口在 4K/150% 等下显示不会小到看不清文字
        Text = "正在安装翻译版";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Automatic scaling is turned off so WinForms does not scale a second time on top of the
        // manual S() sizes.
        AutoScaleMode = AutoScaleMode.None;
        using (var gd = CreateGraphics()) {
            // DpiX divided by 96 gives the factor relative to 100%; at 144 DPI scale is 1.5, so
            // the client area S(420) by S(104) becomes 630 by 156.
            scale = gd.DpiX / 96f;
        }
        // The clamp keeps a DPI reported below 96 from shrinking the layout under its base pixel
        // sizes.
        if (scale < 1f) scale = 1f;
        ClientSize = new Size(S(420), S(104));
        this.Font = new Font("Microsoft YaHei UI", 9f);
        lbl = new Label {
            Text = "正在安装翻译版，请稍候…",
            AutoSize = true,
            Location = new Point(S(18), S(18))
        };
        // The bar is S(384) wide, so with the S(18) left offset it leaves the same 18-unit margin
        // on the right of the 420-wide client area (18 + 384 + 18 = 420).
        bar = new ProgressBar {
            Minimum = 0, Maximum = 100,
            Location = new Point(S(18), S(52)),
            Size = new Size(S(384), S(20))
        };
        Controls.Add(lbl);
        Controls.Add(bar);
    }
    /// <summary>
    /// Math.Round uses round-half-to-even by default, so at scale 1.25 S(18) is 22.5 and becomes
    /// 22, not 23.
    /// </summary>
    private int S(int v) { return (int)Math.Round(v * scale); }
    /// <summary>
    /// Although it is declared below its users, this field initializer sets scale to 1 before the
    /// constructor body runs, and the constructor then overwrites it with the DPI factor.
    /// </summary>
    private float scale = 1f;
    public void Set(int pct, string text) {
        // The value is clamped to 0–100 because ProgressBar.Value throws for values outside
        // Minimum..Maximum; Set(130, ...) shows a full bar instead of failing.
        bar.Value = Math.Min(100, Math.Max(0, pct));
        lbl.Text = text;
        // This pumps pending window messages so the new value and text paint while the caller
        // keeps the UI thread busy; it also lets other queued input run before Set returns.
        Application.DoEvents();
    }
}

// rio 记录位置表：(offset_pos, size_pos, old_off, old_sz)
static class RioMap {
    /// <summary>
    /// Rec stores two positions plus the old offset and size as plain mutable ints; in every row of
    /// Files, SizePos equals OffsetPos plus 4.
    /// </summary>
    public sealed class Rec {
        public int OffsetPos, SizePos, OldOffset, OldSize;
        public Rec(int offsetPos, int sizePos, int oldOffset, int oldSize) { OffsetPos = offsetPos; SizePos = sizePos; OldOffset = oldOffset; OldSize = oldSize; }
    }
    public sealed class File {
        public string Name;
        /// <summary>
        /// In both entries PatchedLen is larger than OrigLen; for maniax.rio the difference is
        /// 320230044 − 310187042 = 10043002.
        /// </summary>
        public long OrigLen, PatchedLen;
        public Rec[] Recs;
    }
    /// <summary>
    /// Within each Recs array the rows rise in both OffsetPos and OldOffset. Many adjacent rows are
    /// contiguous in the old layout: for example, 91297192 + 11990 = 91309182, which is the next
    /// row's OldOffset.
    /// </summary>
    public static readonly File[] Files = new File[] {
        new File { Name = "maniax.rio", OrigLen = 310187042, PatchedLen = 320230044, Recs = new Rec[] {
            new Rec(0x1FC9, 0x1FCD, 19829679, 6971),
            new Rec(0xCB58, 0xCB5C, 88354315, 61199),
            new Rec(0xD09C, 0xD0A0, 91297192, 11990),
            new Rec(0xD0B8, 0xD0BC, 91309182, 18264),
            new Rec(0xD0D2, 0xD0D6, 91327446, 109809),
            new Rec(0xD109, 0xD10D, 91453685, 3152),
            new Rec(0xD125, 0xD129, 91456837, 17318),
            new Rec(0xD177, 0xD17B, 91479871, 3013),
            new Rec(0xD193, 0xD197, 91482884, 4460),
            new Rec(0xD1CA, 0xD1CE, 91503647, 4569),
            new Rec(0xD236, 0xD23A, 91526616, 5705),
            new Rec(0xD26D, 0xD271, 91549663, 16703),
            new Rec(0xD314, 0xD318, 91582269, 52022),
            new Rec(0xD330, 0xD334, 91634291, 7190),
            new Rec(0xD3BA, 0xD3BE, 91668739, 18425),
            new Rec(0xD746, 0xD74A, 92094448, 7684),
            new Rec(0xD77D, 0xD781, 92113642, 4072),
            new Rec(0xD799, 0xD79D, 92117714, 5814),
            new Rec(0xD7D0, 0xD7D4, 92127560, 5712),
            new Rec(0xD822, 0xD826, 92144963, 4371),
            new Rec(0xD873, 0xD877, 92157504, 8266),
            new Rec(0xD8C6, 0xD8CA, 92178772, 7457),
            new Rec(0xD918, 0xD91C, 92198908, 12394),
            new Rec(0xD94F, 0xD953, 92218479, 6489),
            new Rec(0xD969, 0xD96D, 92224968, 129296),
            new Rec(0xD9BC, 0xD9C0, 92364291, 7091),
            new Rec(0xDB46, 0xDB4A, 92887614, 199999),
            new Rec(0xDD27, 0xDD2B, 93693494, 2943),
            new Rec(0xDD4E, 0xDD52, 93696437, 294755),
            new Rec(0xDD75, 0xDD79, 93991192, 298622),
            new Rec(0xDDA4, 0xDDA8, 94289814, 3033),
            new Rec(0xDDCB, 0xDDCF, 94292847, 348698),
            new Rec(0xDDF2, 0xDDF6, 94641545, 300926),
            new Rec(0xDE21, 0xDE25, 94942471, 2965),
            new Rec(0xDE46, 0xDE4A, 94945436, 1840),
            new Rec(0xDE6D, 0xDE71, 94947276, 1768),
            new Rec(0xDE94, 0xDE98, 94949044, 294638),
            new Rec(0xDEC3, 0xDEC7, 95243682, 3121),
            new Rec(0xDEEA, 0xDEEE, 95246803, 1840),
            new Rec(0xDF11, 0xDF15, 95248643, 279783),
            new Rec(0xDF38, 0xDF3C, 95528426, 318790),
            new Rec(0xDF65, 0xDF69, 95847216, 2933),
            new Rec(0xDF94, 0xDF98, 95850149, 3085),
            new Rec(0xE18F, 0xE193, 95998213, 5849),
            new Rec(0xE1AB, 0xE1AF, 96004062, 7521),
            new Rec(0xE1C7, 0xE1CB, 96011583, 4032),
            new Rec(0xE1E3, 0xE1E7, 96015615, 6877),
            new Rec(0xE1FF, 0xE203, 96022492, 8655),
            new Rec(0xE219, 0xE21D, 96031147, 7154),
            new Rec(0xE233, 0xE237, 96038301, 7153),
            new Rec(0xE253, 0xE257, 96045454, 6102),
            new Rec(0xE289, 0xE28D, 96055860, 9301),
            new Rec(0xE2A3, 0xE2A7, 96065161, 9438),
            new Rec(0xE2BD, 0xE2C1, 96074599, 8986),
            new Rec(0xE2D9, 0xE2DD, 96083585, 3432),
            new Rec(0xE317, 0xE31B, 96090445, 7510),
            new Rec(0xE34B, 0xE34F, 96585410, 11922),
            new Rec(0xE367, 0xE36B, 96597332, 5605),
            new Rec(0xE383, 0xE387, 96602937, 7131),
        }},
        new File { Name = "Om.rio", OrigLen = 11737446, PatchedLen = 27044269, Recs = new Rec[] {
            new Rec(0x0BEE, 0x0BF2, 1453956, 349771),
            new Rec(0x0D9C, 0x0DA0, 2566831, 59532),
            new Rec(0x11E1, 0x11E5, 3600708, 59532),
            new Rec(0x122F, 0x1233, 4013722, 26784),
            new Rec(0x1248, 0x124C, 4040506, 23238),
            new Rec(0x1260, 0x1264, 4063744, 22341),
            new Rec(0x1279, 0x127D, 4086085, 21706),
            new Rec(0x12AB, 0x12AF, 4111683, 16126),
            new Rec(0x12C4, 0x12C8, 4127809, 24685),
            new Rec(0x12DC, 0x12E0, 4152494, 24140),
            new Rec(0x12F5, 0x12F9, 4176634, 18727),
            new Rec(0x130D, 0x1311, 4195361, 20198),
            new Rec(0x1325, 0x1329, 4215559, 18594),
            new Rec(0x133E, 0x1342, 4234153, 24997),
            new Rec(0x1357, 0x135B, 4259150, 18526),
            new Rec(0x1388, 0x138C, 4572841, 21869),
            new Rec(0x13A0, 0x13A4, 4594710, 16099),
            new Rec(0x13DA, 0x13DE, 4628947, 59532),
            new Rec(0x1509, 0x150D, 4821736, 318353),
            new Rec(0x1524, 0x1528, 5140089, 357745),
            new Rec(0x1543, 0x1547, 5497834, 3249),
            new Rec(0x155E, 0x1562, 5501083, 299020),
            new Rec(0x157B, 0x157F, 5800103, 332799),
            new Rec(0x1596, 0x159A, 6132902, 356901),
            new Rec(0x15CB, 0x15CF, 6490663, 365618),
            new Rec(0x15E6, 0x15EA, 6856281, 327882),
            new Rec(0x161F, 0x1623, 7187849, 2104),
            new Rec(0x163A, 0x163E, 7189953, 348168),
            new Rec(0x1657, 0x165B, 7538121, 314488),
            new Rec(0x1672, 0x1676, 7852609, 347160),
            new Rec(0x1690, 0x1694, 8199769, 3593),
            new Rec(0x16AF, 0x16B3, 8203362, 3237),
            new Rec(0x16CA, 0x16CE, 8206599, 326637),
            new Rec(0x16E5, 0x16E9, 8533236, 356546),
            new Rec(0x1700, 0x1704, 8889782, 362302),
            new Rec(0x171E, 0x1722, 9252084, 3589),
            new Rec(0x1739, 0x173D, 9255673, 353953),
            new Rec(0x178F, 0x1793, 10019392, 59532),
        }},
    };
}
