using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MCPlugIn.Tests;

/// <summary>A text record read back from a written .mcd.</summary>
public record struct Text(string Name, ushort Type, double E, double N, double Height, double Rotation, string Justify, ushort Chain);

/// <summary>A temporary folder for the tests' files; reads written .mcd files back.</summary>
public sealed class Files : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "mcplugin-" + Guid.NewGuid().ToString("N"));

    public Files() { Directory.CreateDirectory(Dir); }
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }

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
