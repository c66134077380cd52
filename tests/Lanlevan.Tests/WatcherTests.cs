/*
 * Pack watchers: the small picture classifier a watcher script runs (a lanlevan-cnn/1 model and
 * its weights written here), and the models it refuses; the picture sums behind LANLEVAN.find and
 * the hue tests of LANLEVAN.match and colorStats.
 */
using System.IO;
using Lanlevan.Hub.Watchers;

namespace Lanlevan.Tests;

public class WatcherTests
{
    /// <summary>
    /// Two grey pixels, scaled to 0..1, into a dense layer whose "bright" output adds them and
    /// whose "dark" output takes them away, then softmax.
    /// </summary>
    private static WatcherModel Model(string folder, float[] weights, string layers = """[{"type":"dense","out":2},{"type":"softmax"}]""")
    {
        File.WriteAllText(Path.Combine(folder, "model.json"), $$"""
            {"format":"lanlevan-cnn/1","input":{"width":2,"height":1,"channels":1,"normalize":"unit"},
             "labels":["dark","bright"],"weights":"weights.bin","layers":{{layers}}}
            """);
        File.WriteAllBytes(Path.Combine(folder, "weights.bin"), weights.SelectMany(BitConverter.GetBytes).ToArray());
        return WatcherModel.Load(Path.Combine(folder, "model.json"), name => Path.Combine(folder, name));
    }

    // Weights [in, out] then the bias [out].
    private static readonly float[] Weights = [-1, 1, -1, 1, 0, 0];

    [Theory]
    [InlineData(255, 0.982f)]
    [InlineData(0, 0.5f)]
    public void Run_GivesOneProbabilityPerLabel(byte grey, float bright)
    {
        var folder = Directory.CreateTempSubdirectory("lanlevan-watch-").FullName;
        try
        {
            var model = Model(folder, Weights);
            var image = new RegionImage(2, 1, [grey, grey, grey, 255, grey, grey, grey, 255]);
            var scores = model.Run(image);
            Assert.Equal(["dark", "bright"], model.Labels);
            Assert.Equal(bright, scores[1], 0.001f);
            Assert.Equal(1, scores.Sum(), 0.0001f);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData(new float[] { -1, 1, -1, 1, 0 }, """[{"type":"dense","out":2},{"type":"softmax"}]""")]       // a weight short
    [InlineData(new float[] { -1, 1, -1, 1, 0, 0, 0 }, """[{"type":"dense","out":2},{"type":"softmax"}]""")] // one left over
    [InlineData(new float[] { 1, 1, 0 }, """[{"type":"dense","out":1}]""")]                                  // 1 output for 2 labels
    [InlineData(new float[] { 0 }, """[{"type":"conv","out":1,"kernel":2}]""")]                             // even kernel
    public void Load_RefusesAModelItCannotTrust(float[] weights, string layers)
    {
        var folder = Directory.CreateTempSubdirectory("lanlevan-watch-").FullName;
        try { Assert.Throws<InvalidDataException>(() => Model(folder, weights, layers)); }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void NormalizeImage_LeavesAFlatPictureAtZeroWithNoFloor()
    {
        float[] flat = [100, 100, 100];
        WatcherModel.NormalizeImage(flat, 0);
        Assert.Equal([0f, 0f, 0f], flat);
    }

    /// <summary>A picture that changes smoothly but never repeats: red across, green down.</summary>
    private static RegionImage Picture(int width, int height, int left = 0, int top = 0)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4, gx = left + x, gy = top + y;
                (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = ((byte)(gx * 4), (byte)(gy * 6), (byte)(gx * gy % 256), 255);
            }
        return new RegionImage(width, height, pixels);
    }

    [Theory]
    [InlineData("Colour")]
    [InlineData("Gray")]
    public void Find_LocatesAReferenceCutFromTheImage(string mode)
    {
        var found = ImageMath.Find(Picture(60, 40), Picture(12, 8, 37, 21), Enum.Parse<FindMode>(mode), 6, 10, null, 0);
        Assert.Equal((37, 21, 12, 8), (found.X, found.Y, found.Width, found.Height));
        Assert.Equal(1, found.Score, 0.001);
    }

    [Theory]
    [InlineData(250, 10, 10, true)]    // red, in a range that wraps through 0
    [InlineData(10, 250, 10, false)]   // green
    [InlineData(120, 100, 100, false)] // reddish but too grey
    public void Hue_AcceptsOnlySaturatedColoursInItsRange(byte r, byte g, byte b, bool passes) =>
        Assert.Equal(passes, ImageMath.Hue(340, 20, 0.5, 0.3)(r, g, b));
}
