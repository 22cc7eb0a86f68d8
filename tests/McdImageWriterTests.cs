namespace MCPlugIn.Tests;

public class McdImageWriterTests
{
    [Fact]
    public void WritesEachImageAsTextsWithLongNamesChained()
    {
        using var files = new Files();
        string longName = "/survey/aerials/" + new string('x', 60) + ".jpg";   // 80 characters: two texts of 53
        string mcd = Path.Combine(files.Dir, "out.mcd");
        McdImageWriter.Write(mcd, "IMAGE", 0x808080, new List<McdImage> {
            new McdImage { File = "a.png", E = 1000, N = 2000, Width = 50, Height = 40, Rotation = 30 },
            new McdImage { File = longName, E = 300000.5, N = 6200000.25, Width = 123.456789, Height = 80, Rotation = -12.5 } });

        var (count, texts) = Files.Read(mcd);
        Assert.Equal(3u, count);
        Assert.Equal(3, texts.Count);
        Assert.Equal(new Text("__IMG__a.png", 0x40, 1000, 2000, 40, 30, "50", 0), texts[0]);
        Assert.Equal("__IMG__" + longName.Substring(0, 53), texts[1].Name);
        Assert.Equal("__IMG__" + longName.Substring(53), texts[2].Name);
        foreach (Text t in texts.Skip(1))
        {
            Assert.Equal((300000.5, 6200000.25, 80d, "123.45679"), (t.E, t.N, t.Height, t.Justify));
            Assert.Equal(2, t.Chain);
        }
        Assert.Equal((0x40 | 0x400, -12.5), (texts[1].Type, texts[1].Rotation));
        Assert.Equal(0x40 | 0x200, texts[2].Type);
        Assert.Equal(-12.5, texts[2].Rotation, 3);
    }
}
