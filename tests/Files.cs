using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MCPlugIn.Tests;

/// <summary>A text record read back from a written .mcd.</summary>
public record struct Text(string Name, ushort Type, double E, double N, double Height, double Rotation, string Justify, ushort Chain);

/// <summary>Makes the tests' input files in a temporary folder and reads written .mcd files back.</summary>
public sealed class Files : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "mcplugin-" + Guid.NewGuid().ToString("N"));

    public Files() { Directory.CreateDirectory(Dir); }
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }

    public string Write(string name, string text)
    {
        string p = Path.Combine(Dir, name);
        File.WriteAllText(p, text);
        return p;
    }

    string Bytes(string name, byte[] data)
    {
        string p = Path.Combine(Dir, name);
        File.WriteAllBytes(p, data);
        return p;
    }

    public string World(string name, params double[] v) =>
        Write(name, string.Join("\n", v.Select(x => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture))) + "\n");

    public string Png(string name, int w, int h)
    {
        string p = Path.Combine(Dir, name);
        using (var b = new System.Drawing.Bitmap(w, h)) b.Save(p, System.Drawing.Imaging.ImageFormat.Png);
        return p;
    }

    /// <summary>A job .mcd holding only points: release, count at byte 25, 60-byte records from byte 125.</summary>
    public string Job(string name, ushort release, uint count, params (uint No, double E, double N, double H, string Code)[] pts)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(release);
        w.Write(new byte[23]);
        w.Write(count);
        w.Write(new byte[96]);
        foreach (var p in pts)
        {
            w.Write(p.No); w.Write(p.E); w.Write(p.N); w.Write(p.H);
            var code = new byte[32];
            Encoding.ASCII.GetBytes(p.Code).CopyTo(code, 0);
            w.Write(code);
        }
        return Bytes(name, ms.ToArray());
    }

    /// <summary>A TIFF with only an IFD: (tag, type, values); types 3 SHORT, 12 DOUBLE, 2 ASCII (one string).</summary>
    public string Tiff(string name, bool bigEndian, params (ushort Tag, ushort Type, object[] Values)[] tags)
    {
        var data = new List<byte>();
        byte[] Order(byte[] b) { if (bigEndian) Array.Reverse(b); return b; }
        byte[] U16(int v) => Order(BitConverter.GetBytes((ushort)v));
        byte[] U32(long v) => Order(BitConverter.GetBytes((uint)v));
        var values = new List<byte[]>();
        foreach (var t in tags)
            values.Add(t.Type == 2 ? Encoding.ASCII.GetBytes((string)t.Values[0] + "\0")
                : t.Values.SelectMany(v => t.Type == 3 ? U16(Convert.ToInt32(v)) : Order(BitConverter.GetBytes(Convert.ToDouble(v)))).ToArray());
        data.AddRange(bigEndian ? new byte[] { (byte)'M', (byte)'M' } : new byte[] { (byte)'I', (byte)'I' });
        data.AddRange(U16(42));
        data.AddRange(U32(8));
        data.AddRange(U16(tags.Length));
        long extra = 8 + 2 + 12 * tags.Length + 4;
        var tail = new List<byte>();
        for (int i = 0; i < tags.Length; i++)
        {
            byte[] v = values[i];
            data.AddRange(U16(tags[i].Tag));
            data.AddRange(U16(tags[i].Type));
            data.AddRange(U32(tags[i].Type == 2 ? v.Length : tags[i].Values.Length));
            if (v.Length <= 4) data.AddRange(v.Concat(new byte[4 - v.Length]));
            else { data.AddRange(U32(extra + tail.Count)); tail.AddRange(v); }
        }
        data.AddRange(U32(0));
        data.AddRange(tail);
        return Bytes(name, data.ToArray());
    }

    /// <summary>The record count in the layer index and the text records of a written .mcd.</summary>
    public static (uint Count, List<Text> Texts) Read(string mcd)
    {
        byte[] b = File.ReadAllBytes(mcd);
        var texts = new List<Text>();
        for (int p = 217; p + 148 <= b.Length; p += 148)
            texts.Add(new Text(Str(b, p, 61), BitConverter.ToUInt16(b, p + 62), BitConverter.ToDouble(b, p + 64), BitConverter.ToDouble(b, p + 72),
                BitConverter.ToDouble(b, p + 80), BitConverter.ToDouble(b, p + 88), Str(b, p + 132, 14), BitConverter.ToUInt16(b, p + 146)));
        Assert.Equal(217 + 148 * texts.Count, b.Length);
        return (BitConverter.ToUInt32(b, 189), texts);
    }

    static string Str(byte[] b, int at, int len)
    {
        int z = Array.IndexOf(b, (byte)0, at, len);
        return Encoding.GetEncoding(1252).GetString(b, at, (z < 0 ? at + len : z) - at);
    }
}
