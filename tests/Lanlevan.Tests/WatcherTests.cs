/*
 * Pack watchers: the small picture classifier a watcher script runs (a lanlevan-cnn/1 model and
 * its weights written here), and the models it refuses.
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
}
