using System.Reflection;
using System.Windows.Forms;
using Host;

namespace MCPlugIn.Tests;

/// <summary>The plug-in's jobs, through PlugInControl and the dialog's own controls.</summary>
public class DialogTests : IDisposable
{
    const string Mga2020z56 = "PROJCS[\"GDA2020 / MGA zone 56\",GEOGCS[\"GDA2020\",AUTHORITY[\"EPSG\",\"7844\"]],PROJECTION[\"Transverse_Mercator\"],AUTHORITY[\"EPSG\",\"7856\"]]";
    readonly Files files = new Files();
    public void Dispose() => files.Dispose();

    static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    static void Click(Control c, string text)
    {
        foreach (Control k in c.Controls)
        {
            if (k is Button b && b.Text == text) { b.PerformClick(); return; }
            Click(k, text);
        }
    }

    /// <summary>The dialog shown, with the picked images in its list as "Add images..." leaves them.</summary>
    static FormImage Dialog(params string[] images)
    {
        var f = new FormImage();
        f.Show();
        Get<List<string>>(f, "images").AddRange(images);
        typeof(FormImage).GetMethod("Refill", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(f, null);
        return f;
    }

    [Fact]
    public void HostOpensThePlugInAndGetsItsSettingsBack()
    {
        EventHandler close = null!;
        close = delegate
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (f is FormImage) { Application.Idle -= close; f.Close(); }
        };
        string[] settings = { files.Dir, "PHOTO", "0", "7856", "28355", "1|1/0.99975|300000,6200000", "/jobs/a.mcd", "" };
        var data = new List<string> { "title", "1.0" };
        for (int i = 0; i < settings.Length; i++) data.AddRange(new[] { "set0" + (i + 1), settings[i] });

        Application.Idle += close;
        PlugInControl.Start(data.ToArray());
        PlugInControl.DisplayDialog();
        Assert.Equal(settings, PlugInControl.GetData());

        Application.Idle += close;
        PlugInControl.Start(new[] { "set02", "" });
        PlugInControl.DisplayDialog();
        Assert.Equal("IMAGE", PlugInControl.GetData()[1]);
    }

    [Fact]
    public void DialogFindsTheHostsOpenJob()
    {
        string Found(string job)
        {
            using var host = new MainWindow(job);
            host.Show();
            using var f = Dialog();
            return Get<TextBox>(f, "report").Text.Contains("Open job: " + job) ? Get<TextBox>(f, "jobMcd").Text : null;
        }
        string mcd = files.Job("job.mcd", 3, 0);
        Assert.Equal(mcd, Found(mcd));
        Assert.Null(Found(Path.Combine(files.Dir, "missing.mcd")));
        Assert.Null(Found(files.Write("job.txt", "")));
    }

    string[] FourImages()
    {
        string a = files.Png("a.png", 10, 10);
        files.World("a.pgw", 1, 0, 0, -1, 300000, 6200000);
        files.Write("a.prj", Mga2020z56);
        string b = files.Tiff("b.tif", false, (256, 3, new object[] { 10 }), (257, 3, new object[] { 10 }),
            (33550, 12, new object[] { 1.0, 1.0, 0.0 }), (33922, 12, new object[] { 0.0, 0.0, 0.0, 300000.0, 6200000.0, 0.0 }),
            (34735, 3, new object[] { 1, 1, 0, 1, 3072, 0, 1, 28355 }));
        string c = files.Png("c.png", 10, 10);
        files.Write("c.png.aux.xml", "<PAMDataset><SRS>" + Mga2020z56.Replace("\"", "&quot;") + "</SRS><GeoTransform>300000, 1, 0, 6200000, 0, -1</GeoTransform></PAMDataset>");
        string d = files.Png("d.png", 10, 10);
        return new[] { a, b, c, d };
    }

    [Fact]
    public void AddedImagesListTheirGeoreferencing()
    {
        string[] im = FourImages();
        using var f = Dialog(im);
        Assert.Equal(new[] { "[a.pgw, EPSG 7856]  " + im[0], "[GeoTIFF tags, EPSG 28355]  " + im[1],
            "[c.png.aux.xml, EPSG 7856]  " + im[2], "[no georeferencing]  " + im[3] },
            Get<ListBox>(f, "list").Items.Cast<string>());
    }

    [Fact]
    public void RemoveTakesTheSelectedImageOut()
    {
        string[] im = FourImages();
        using var f = Dialog(im);
        Get<ListBox>(f, "list").SelectedIndex = 1;
        Click(f, "Remove");
        Assert.Equal(new[] { im[0], im[2], im[3] }, Get<List<string>>(f, "images"));
        Assert.Equal(3, Get<ListBox>(f, "list").Items.Count);
        Assert.EndsWith(im[2], (string)Get<ListBox>(f, "list").Items[1]);
    }

    [Fact]
    public void WriteMcdPlacesConvertsAndScalesEachImage()
    {
        // n: north-up, 100 x 50 px of 0.5 m, lower-left 300000,6200000, in MGA2020 zone 56.
        string n = files.Png("n.png", 100, 50);
        files.World("n.pgw", 0.5, 0, 0, -0.5, 300000.25, 6200024.75);
        files.Write("n.prj", Mga2020z56);
        // r: 100 x 60 px of 1 m turned 30 degrees anticlockwise about its centre 310000,6210000.
        string r = files.Png("r.png", 100, 60);
        double cos = Math.Cos(Math.PI / 6);
        files.World("r.pgw", cos, 0.5, 0.5, -cos, 309942.3817425127, 6210000.797749411);
        files.Write("r.prj", Mga2020z56);
        // g: no CRS, so in the fallback MGA94 zone 56; lower-left 320000,6220000.
        string g = files.Png("g.png", 100, 50);
        files.World("g.pgw", 0.5, 0, 0, -0.5, 320000.25, 6220024.75);
        string none = files.Png("none.png", 10, 10);

        using var f = Dialog(n, r, g, none);
        string mcd = Path.Combine(files.Dir, "out.mcd");
        Get<TextBox>(f, "output").Text = mcd;
        Get<ComboBox>(f, "target").SelectedItem = Crs.Get(7856);
        Get<ComboBox>(f, "fallback").SelectedItem = Crs.Get(28356);
        Click(f, "Write .mcd");
        string report = Get<TextBox>(f, "report").Text;
        Assert.Contains("SKIP none.png", report);
        Assert.Contains("Wrote 3 image(s) on layer IMAGE", report);

        var (count, t) = Files.Read(mcd);
        Assert.Equal(3u, count);
        Assert.Equal(("__IMG__" + n, 300000d, 6200000d, 25d, 0d, "50"), (t[0].Name, t[0].E, t[0].N, t[0].Height, t[0].Rotation, t[0].Justify));
        Assert.Equal(309950, t[1].E, 6);
        Assert.Equal(6209970, t[1].N, 6);
        Assert.Equal((60, -30, "100"), (Math.Round(t[1].Height, 6), Math.Round(t[1].Rotation, 6), t[1].Justify));
        // GDA94 to GDA2020 moves a point about 1.5 m, mostly north.
        double dE = t[2].E - 320000, dN = t[2].N - 6220000;
        Assert.InRange(Math.Sqrt(dE * dE + dN * dN), 1.3, 1.9);
        Assert.InRange(dN, 1.0, 1.9);
        Assert.Equal(25, t[2].Height, 3);

        // Scaled by 1/0.99975 about 300000,6200000, then with rotation turned off.
        Get<CheckBox>(f, "useScale").Checked = true;
        Get<TextBox>(f, "scaleFactor").Text = "1/0.99975";
        Get<TextBox>(f, "scalePoint").Text = "300000, 6200000";
        Get<CheckBox>(f, "useRotation").Checked = false;
        Click(f, "Write .mcd");
        (_, t) = Files.Read(mcd);
        double k = 1 / 0.99975;
        Assert.Equal(300000, t[0].E, 6);
        Assert.Equal(6200000, t[0].N, 6);
        Assert.Equal(25 * k, t[0].Height, 9);
        Assert.Equal(300000 + 9950 * k, t[1].E, 6);
        Assert.Equal(6200000 + 9970 * k, t[1].N, 6);
        Assert.Equal(0, t[1].Rotation);
        Assert.Equal(60 * k, t[1].Height, 9);
    }

    [Fact]
    public void WriteMcdWritesNothingForABadScaleOrNoPlacedImage()
    {
        string n = files.Png("n.png", 10, 10);
        files.World("n.pgw", 1, 0, 0, -1, 300000, 6200000);
        using var f = Dialog(n, files.Png("none.png", 10, 10));
        string mcd = Path.Combine(files.Dir, "out.mcd");
        Get<TextBox>(f, "output").Text = mcd;
        Get<CheckBox>(f, "useScale").Checked = true;
        foreach (var (factor, point) in new[] { ("2", "300000,6200000"), ("1/0", "300000,6200000"), ("1.0001", "300000"), ("1.0001", "E,N") })
        {
            Get<TextBox>(f, "scaleFactor").Text = factor;
            Get<TextBox>(f, "scalePoint").Text = point;
            Click(f, "Write .mcd");
            Assert.StartsWith("Scale about point is ticked but", Get<TextBox>(f, "report").Text);
            Assert.False(File.Exists(mcd));
        }
        Get<CheckBox>(f, "useScale").Checked = false;
        Get<List<string>>(f, "images").RemoveAt(0);
        Click(f, "Write .mcd");
        Assert.Contains("Nothing written.", Get<TextBox>(f, "report").Text);
        Assert.False(File.Exists(mcd));
    }

    [Fact]
    public void UsePointSetsTheScalePointFromTheJob()
    {
        string job = files.Job("job.mcd", 3, 2, (5, 1, 2, 3, "A"), (12, 300123.4567, 6200456.7891, 42.5, "PEG"));
        using var f = Dialog();
        Get<TextBox>(f, "jobMcd").Text = job;
        Get<TextBox>(f, "pointNo").Text = "12";
        Click(f, "Use point");
        Assert.Equal("300123.457,6200456.789", Get<TextBox>(f, "scalePoint").Text);
        Assert.True(Get<CheckBox>(f, "useScale").Checked);
        Assert.Equal("Scale point = point 12 PEG: E 300123.457 N 6200456.789 from job.mcd", Get<TextBox>(f, "report").Text);
    }

    [Fact]
    public void UsePointReportsWhatItCannotRead()
    {
        string good = files.Job("job.mcd", 2, 1, (5, 1, 2, 3, "A"));
        var cases = new[] {
            (Path.Combine(files.Dir, "missing.mcd"), "5", "Choose the job .mcd first"),
            (good, "five", "Enter a point number."),
            (good, "6", "Point 6 isn't in job.mcd"),
            (files.Job("old.mcd", 1, 1, (5, 1, 2, 3, "A")), "5", "Couldn't read the job: unsupported .mcd release 1"),
            (files.Job("short.mcd", 3, 2, (5, 1, 2, 3, "A")), "5", "Couldn't read the job: point count doesn't fit the file") };
        using var f = Dialog();
        foreach (var (job, no, message) in cases)
        {
            Get<TextBox>(f, "jobMcd").Text = job;
            Get<TextBox>(f, "pointNo").Text = no;
            Click(f, "Use point");
            Assert.StartsWith(message, Get<TextBox>(f, "report").Text);
            Assert.Equal("", Get<TextBox>(f, "scalePoint").Text);
            Assert.False(Get<CheckBox>(f, "useScale").Checked);
        }
    }
}
