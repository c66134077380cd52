/*
 * Reads a small convolutional network from a JSON description and a flat float32 weights file,
 * then runs captured regions through it to give one probability per label. Load walks the layer
 * list once, carrying the running channels, height and width so that each layer's weight count and
 * multiply-add cost follow from the layer before. Weights are copied out of one buffer in file
 * order. Run repeats the same shape tracking at inference: Prepare resamples and scales the
 * pixels, then each layer reshapes a channel-major C·H·W array in turn.
 */
using System.Buffers;
using System.IO;
using System.Text.Json;

namespace Lanlevan.Hub.Watchers;

/// <summary>
/// A picture classifier the creator brought: a small convolutional network described
/// by a <c>lanlevan-cnn/1</c> JSON file and a file of raw weights.
/// </summary>
/// <remarks>
/// <para><c>model.json</c> says what the network is: its input size, how the pixels
/// are scaled, the labels in order, and the layers – <c>conv</c> (convolution plus
/// bias), <c>relu</c>, <c>maxpool</c> and <c>dense</c> (matrix multiply plus bias),
/// then usually <c>softmax</c>.</para>
/// <para><c>weights.bin</c> is every weight and bias as little-endian floats, in the
/// order the layers read them: convolution weights <c>[out, in, kh, kw]</c>, then
/// the bias <c>[out]</c>; dense weights <c>[in, out]</c> – the input being that
/// layer's flattened C·H·W – then the bias <c>[out]</c>. The sizes follow from the
/// input and the layers; the file must hold exactly as many weights as they use.</para>
/// <para>Convolutions are direct loops on the CPU.</para>
/// <para>A malformed model throws <see cref="InvalidDataException" />.</para>
/// </remarks>
public sealed class WatcherModel
{
    /// <summary>
    /// Limits that Load checks. MaxChannels bounds conv outputs and MaxKernel bounds the odd kernel
    /// side; dense outputs have their own cap of 4096, set inside Load.
    /// </summary>
    public const int MaxInputSide = 256;
    public const int MaxLayers = 32;
    public const int MaxChannels = 256;
    public const int MaxKernel = 7;
    public const int MaxLabels = 64;
    /// <summary>The most weights a model's <c>.bin</c> may hold.</summary>
    public const long MaxWeights = 4_000_000;
    /// <summary>The most multiply-adds a single call of a model may take.</summary>
    public const long MaxWork = 60_000_000;

    /// <summary>
    /// Layers in execution order, each holding its own copied weights. Run recomputes shapes from
    /// _width, _height and _channels, so these must stay the values Load checked the layers
    /// against.
    /// </summary>
    readonly Layer[] _layers;
    readonly int _width, _height, _channels;
    readonly Normalize _normalize;
    /// <summary>
    /// Used only when _normalize is Image, where it is added to the picture's standard deviation.
    /// </summary>
    readonly float _stdFloor;

    /// <summary>The labels, in output order.</summary>
    public IReadOnlyList<string> Labels { get; }

    /// <summary>
    /// Private, and called only at the end of Load, so every instance has passed all of Load's
    /// checks.
    /// </summary>
    WatcherModel(int width, int height, int channels, Normalize normalize, float stdFloor, Layer[] layers, string[] labels)
    {
        _width = width;
        _height = height;
        _channels = channels;
        _normalize = normalize;
        _stdFloor = stdFloor;
        _layers = layers;
        Labels = labels;
    }

    /// <summary>
    /// Reads a model; <paramref name="weightsPath" /> maps the name <c>weights</c>
    /// in <c>model.json</c> to a file path, or to null when it may not be used.
    /// Throws <see cref="InvalidDataException" /> on a model it cannot trust.
    /// </summary>
    public static WatcherModel Load(string jsonPath, Func<string, string?> weightsPath)
    {
        // The size is checked before the text is read, so an oversized file is refused without
        // being loaded.
        if (new FileInfo(jsonPath).Length > 1024 * 1024)
            throw new InvalidDataException("The model's JSON is larger than 1 MB; the weights go in the .bin.");
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
        JsonElement root = doc.RootElement;
        // Text returns null for a missing or non-string property, so those cases fail here as
        // well.
        if (Text(root, "format") != "lanlevan-cnn/1")
            throw new InvalidDataException("\"format\" must be \"lanlevan-cnn/1\".");

        JsonElement input = root.GetProperty("input");
        int width = Int(input, "width");
        int height = Int(input, "height");
        int channels = input.TryGetProperty("channels", out JsonElement c) ? c.GetInt32() : 3;
        if (width is < 1 or > MaxInputSide || height is < 1 or > MaxInputSide)
            throw new InvalidDataException($"The input must be 1 to {MaxInputSide} pixels a side.");
        if (channels is not (1 or 3))
            throw new InvalidDataException("\"channels\" is 3 (RGB) or 1 (grey).");
        // A missing or non-string "normalize" gives null and so selects Image.
        Normalize normalize = Text(input, "normalize") switch
        {
            "image" or null => Normalize.Image,
            "unit" => Normalize.Unit,
            "none" => Normalize.None,
            string other => throw new InvalidDataException("Unknown \"normalize\": \"" + other + "\"."),
        };
        // Defaults to 8, in the 0–255 units that NormalizeImage receives.
        float stdFloor = input.TryGetProperty("stdFloor", out JsonElement f) ? f.GetSingle() : 8f;

        // A JSON null label becomes the empty string, so the emptiness check below rejects it.
        string[] labels = [.. root.GetProperty("labels").EnumerateArray().Select(l => l.GetString() ?? "")];
        // Distinct uses ordinary case-sensitive string equality, so "Cat" and "cat" count as two
        // different labels.
        if (labels.Length is < 2 or > MaxLabels || labels.Any(l => l.Length == 0) || labels.Distinct().Count() != labels.Length)
            throw new InvalidDataException($"\"labels\" must be 2 to {MaxLabels} different names.");

        string weightsFile = Text(root, "weights") ?? throw new InvalidDataException("\"weights\" names the .bin file.");
        // The caller decides which names may resolve to files; null means the name is refused.
        string? bin = weightsPath(weightsFile);
        if (bin == null)
            throw new InvalidDataException("\"" + weightsFile + "\" is not a .bin file beside the model.");
        if (!File.Exists(bin))
            throw new InvalidDataException(weightsFile + " is missing.");
        // The byte length is checked against MaxWeights × 4, which is 16,000,000 bytes, before
        // anything is read.
        if (new FileInfo(bin).Length > MaxWeights * sizeof(float))
            throw new InvalidDataException($"{weightsFile} is larger than {MaxWeights:N0} weights.");
        byte[] raw = File.ReadAllBytes(bin);
        // A file of 10 bytes, for example, is rejected here because 10 is not a multiple of 4.
        if (raw.Length % sizeof(float) != 0)
            throw new InvalidDataException(weightsFile + " is not whole float32 values.");
        var all = new float[raw.Length / sizeof(float)];
        // BlockCopy copies bytes in machine order, and the check below refuses big-endian machines
        // before the floats are used.
        Buffer.BlockCopy(raw, 0, all, 0, raw.Length);
        if (!BitConverter.IsLittleEndian)
            throw new InvalidDataException("Models need a little-endian machine.");

        // An empty list and one with more than MaxLayers entries are both rejected.
        var json = root.GetProperty("layers").EnumerateArray().ToList();
        if (json.Count is > MaxLayers or 0)
            throw new InvalidDataException($"A model has 1 to {MaxLayers} layers.");
        var layers = new List<Layer>();

        // Build layers with weights as consecutive slices of the one buffer; the
        // shapes come from the chain, and the work is summed as it goes.
        int ch = channels, h = height, w = width;
        // Set by the first dense layer. After it, conv and maxpool are refused, while relu and
        // softmax are still allowed.
        bool flat = false;
        // used counts the floats taken so far and must equal all.Length at the end; work is the
        // running sum of multiply-adds.
        long used = 0, work = 0;
        // Returns a copy of the next count floats and advances used. It throws when the file runs
        // short, so weights are consumed strictly in layer order.
        float[] Take(long count)
        {
            if (used + count > all.Length)
                throw new InvalidDataException(weightsFile + " is too short for the layers.");
            // Each layer gets its own array, so no layer shares storage with the read buffer.
            float[] slice = all.AsSpan((int)used, (int)count).ToArray();
            used += count;
            return slice;
        }
        foreach (JsonElement l in json)
        {
            switch (Text(l, "type"))
            {
                case "conv":
                {
                    if (flat) throw new InvalidDataException("A conv layer cannot follow a dense one.");
                    int @out = Int(l, "out");
                    int kernel = l.TryGetProperty("kernel", out JsonElement k) ? k.GetInt32() : 3;
                    if (@out is < 1 or > MaxChannels || kernel is < 1 or > MaxKernel || kernel % 2 == 0)
                        throw new InvalidDataException($"A conv has 1 to {MaxChannels} outputs and an odd kernel up to {MaxKernel}.");
                    // Padding keeps h and w unchanged, so only the channel count changes. For
                    // example, 16 outputs on a 3-channel 64×64 input with kernel 3 costs
                    // 16·3·9·64·64 = 1,769,472 multiply-adds.
                    work += (long)@out * ch * kernel * kernel * h * w;
                    // C# evaluates arguments left to right, so the weights [out, in, kh, kw] are
                    // taken before the bias, matching the file order.
                    layers.Add(new Layer(Kind.Conv, @out, kernel, Take((long)@out * ch * kernel * kernel), Take(@out)));
                    ch = @out;
                    break;
                }
                case "relu":
                    layers.Add(new Layer(Kind.Relu, 0, 0, [], []));
                    break;
                case "maxpool":
                {
                    if (flat) throw new InvalidDataException("A maxpool cannot follow a dense layer.");
                    int size = l.TryGetProperty("size", out JsonElement s) ? s.GetInt32() : 2;
                    // Division floors, so with h = 5 and size = 2 the output has 2 rows and the
                    // last input row is dropped.
                    if (size < 2 || h / size < 1 || w / size < 1)
                        throw new InvalidDataException("A maxpool's size is 2 or more and no larger than what it pools.");
                    layers.Add(new Layer(Kind.MaxPool, 0, size, [], []));
                    h /= size;
                    w /= size;
                    break;
                }
                case "dense":
                {
                    // The flattened input: a 32-channel 8×8 map gives 2048 inputs.
                    long @in = (long)ch * h * w;
                    int @out = Int(l, "out");
                    if (@out is < 1 or > 4096)
                        throw new InvalidDataException("A dense layer has 1 to 4096 outputs.");
                    // With 2048 inputs and 10 outputs this adds 20,480 multiply-adds.
                    work += @in * @out;
                    layers.Add(new Layer(Kind.Dense, @out, 0, Take(@in * @out), Take(@out)));
                    ch = @out;
                    flat = true;
                    // After a dense layer the shape is out×1×1, so the final ch·h·w equals that
                    // layer's output count.
                    h = w = 1;
                    break;
                }
                case "softmax":
                    layers.Add(new Layer(Kind.Softmax, 0, 0, [], []));
                    break;
                default:
                    throw new InvalidDataException("Unknown layer \"" + Text(l, "type") + "\": conv, relu, maxpool, dense, softmax.");
            }
            // The limit is checked after every layer, so loading stops as soon as the running
            // total passes it.
            if (work > MaxWork)
                throw new InvalidDataException($"The model takes more than {MaxWork:N0} multiply-adds a call.");
        }
        // Leftover floats are refused too, so the file must hold exactly the count the layers
        // consume.
        if (used != all.Length)
            throw new InvalidDataException($"{weightsFile} has {all.Length - used:N0} weights more than the layers use.");
        // Relu and softmax keep the count unchanged. A final dense layer with 10 outputs therefore
        // needs exactly 10 labels.
        if (ch * h * w != labels.Length)
            throw new InvalidDataException($"The last layer gives {ch * h * w} values for {labels.Length} labels.");

        return new WatcherModel(width, height, channels, normalize, stdFloor, [.. layers], labels);
    }

    /// <summary>Runs one region, returning a probability per label.</summary>
    public float[] Run(RegionImage image)
    {
        // x stays channel-major; ch, h and w follow the same rules Load used, so each buffer
        // matches the layer that reads it.
        float[] x = Prepare(image);
        int ch = _channels, h = _height, w = _width;
        foreach (Layer layer in _layers)
        {
            switch (layer.Kind)
            {
                case Kind.Conv:
                    x = Conv(x, ch, h, w, layer);
                    ch = layer.Out;
                    break;
                case Kind.Relu:
                    // ReLU works in place, setting negatives to zero; the array length is
                    // unchanged.
                    for (int i = 0; i < x.Length; i++)
                        if (x[i] < 0) x[i] = 0;
                    break;
                case Kind.MaxPool:
                    x = MaxPool(x, ch, h, w, layer.Size);
                    h /= layer.Size;
                    w /= layer.Size;
                    break;
                case Kind.Dense:
                    x = Dense(x, layer);
                    ch = layer.Out;
                    h = w = 1;
                    break;
                case Kind.Softmax:
                    Softmax(x);
                    break;
            }
        }
        return x;
    }

    float[] Prepare(RegionImage image)
    {
        // Sample returns float values in the 0–255 range.
        float[] t = Sample(image, _width, _height, _channels);
        switch (_normalize)
        {
            case Normalize.Image:
                NormalizeImage(t, _stdFloor);
                break;
            case Normalize.Unit:
                for (int i = 0; i < t.Length; i++) t[i] /= 255f;
                break;
            // Normalize.None leaves the pixels at 0–255.
        }
        return t;
    }

    /// <summary>
    /// The image as <paramref name="channels" /> planes of <paramref name="width" /> ×
    /// <paramref name="height" />, sampled bilinearly (the texel-centres convention).
    /// </summary>
    /// <remarks>Channel 0 is red, then green, blue; a grey image is the 0.299/0.587/0.114 luminance.</remarks>
    public static float[] Sample(RegionImage image, int width, int height, int channels)
    {
        // Channel c occupies indices c·plane up to (c+1)·plane.
        int plane = width * height;
        var t = new float[channels * plane];
        // Four bytes per pixel, of which offsets 0, 1 and 2 are read.
        byte[] px = image.Pixels;

        for (int y = 0; y < height; y++)
        {
            // Maps output centres to source centres. Going from 100 source rows to 50, y = 0 gives
            // 0.5·2 − 0.5 = 0.5, blending rows 0 and 1 equally. Going from 10 rows to 20, y = 0
            // gives −0.25, which the clamp raises to 0.
            double sy = Math.Clamp((y + 0.5) * image.Height / height - 0.5, 0, image.Height - 1);
            // y1 is clamped so that the last row blends with itself.
            int y0 = (int)sy, y1 = Math.Min(y0 + 1, image.Height - 1);
            float wy = (float)(sy - y0);
            for (int x = 0; x < width; x++)
            {
                double sx = Math.Clamp((x + 0.5) * image.Width / width - 0.5, 0, image.Width - 1);
                int x0 = (int)sx, x1 = Math.Min(x0 + 1, image.Width - 1);
                float wx = (float)(sx - x0);
                int i = y * width + x;

                // Blends the four neighbouring bytes at offset o, first across x and then across
                // y.
                float Sample(int o)
                {
                    float top = px[(y0 * image.Width + x0) * 4 + o] * (1 - wx) + px[(y0 * image.Width + x1) * 4 + o] * wx;
                    float bot = px[(y1 * image.Width + x0) * 4 + o] * (1 - wx) + px[(y1 * image.Width + x1) * 4 + o] * wx;
                    return top * (1 - wy) + bot * wy;
                }
                if (channels == 3)
                {
                    t[i] = Sample(0);
                    t[plane + i] = Sample(1);
                    t[2 * plane + i] = Sample(2);
                }
                else
                    t[i] = 0.299f * Sample(0) + 0.587f * Sample(1) + 0.114f * Sample(2);
            }
        }
        return t;
    }

    /// <summary>
    /// The picture standardised in place: its own mean and spread taken, each value
    /// having the mean taken off and is divided by the spread plus
    /// <paramref name="stdFloor" />. The floor stops a flat picture dividing by
    /// (nearly) nothing.
    /// </summary>
    public static void NormalizeImage(float[] x, float stdFloor)
    {
        // The sums use double to keep precision over as many as 256·256·3 values.
        double sum = 0;
        foreach (float v in x)
            sum += v;
        double mean = sum / x.Length;
        double ss = 0;
        foreach (float v in x)
        {
            double d = v - mean;
            ss += d * d;
        }
        // This is the population standard deviation. For a flat picture of all 100s, ss is 0, the
        // divisor is 8 and every value becomes 0.
        float divisor = (float)Math.Sqrt(ss / x.Length) + stdFloor;
        // With no spread and no floor every deviation is 0, so any non-zero divisor gives 0.
        if (divisor == 0)
            divisor = 1;
        for (int i = 0; i < x.Length; i++)
            x[i] = (float)((x[i] - mean) / divisor);
    }

    static float[] Conv(float[] x, int ch, int h, int w, Layer layer)
    {
        // An odd kernel with pad = size / 2 keeps the output the same size; kernel 3 gives pad 1.
        int size = layer.Size, pad = size / 2;
        int hw = h * w;
        var y = new float[layer.Out * hw];
        for (int o = 0; o < layer.Out; o++)
        {
            Span<float> plane = y.AsSpan(o * hw, hw);
            // The bias is filled in first and every tap then accumulates on top of it.
            plane.Fill(layer.Bias[o]);
            for (int i = 0; i < ch; i++)
            {
                // Each kernel tap adds a whole line of the picture, shifted by
                // (kh, kw): accumulate whole lines, not pixels.
                Span<float> src = x.AsSpan(i * hw, hw);
                // (o·ch + i)·size² selects the [o, i] kernel in the [out, in, kh, kw] layout.
                Span<float> k = layer.Weights.AsSpan((o * ch + i) * size * size, size * size);
                for (int kh = -pad; kh <= pad; kh++)
                {
                    // Keeps only output rows whose source row py + kh lies inside the picture;
                    // out-of-range taps add nothing, which acts as zero padding. With h = 5 and kh
                    // = −1 the rows are 1 to 4; with kh = 1 they are 0 to 3.
                    int rows0 = Math.Max(0, -kh), rows1 = Math.Min(h, h - kh);
                    for (int kw = -pad; kw <= pad; kw++)
                    {
                        float wv = k[(kh + pad) * size + kw + pad];
                        // A zero weight would add nothing, so the whole line pass is skipped.
                        if (wv == 0) continue;
                        // Columns are bounded the same way, so the source column px + kw stays
                        // within 0 to w − 1.
                        int cols0 = Math.Max(0, -kw), cols1 = Math.Min(w, w - kw);
                        int n = cols1 - cols0;
                        if (n <= 0) continue;
                        for (int py = rows0; py < rows1; py++)
                        {
                            Span<float> row = plane.Slice(py * w + cols0, n);
                            Span<float> line = src.Slice((py + kh) * w + cols0 + kw, n);
                            for (int i2 = 0; i2 < row.Length; i2++)
                                row[i2] += wv * line[i2];
                        }
                    }
                }
            }
        }
        return y;
    }

    static float[] MaxPool(float[] x, int ch, int h, int w, int size)
    {
        // Floor division drops any trailing rows and columns that do not fill a whole window, as
        // Load expects.
        int oh = h / size, ow = w / size;
        var y = new float[ch * oh * ow];
        for (int c = 0; c < ch; c++)
            for (int y0 = 0; y0 < oh; y0++)
                for (int x0 = 0; x0 < ow; x0++)
                {
                    // Starting at negative infinity lets any real value in the window win.
                    float m = float.NegativeInfinity;
                    for (int dy = 0; dy < size; dy++)
                        for (int dx = 0; dx < size; dx++)
                            m = Math.Max(m, x[c * h * w + (y0 * size + dy) * w + x0 * size + dx]);
                    y[(c * oh + y0) * ow + x0] = m;
                }
        return y;
    }

    static float[] Dense(float[] x, Layer layer)
    {
        // out[o] = bias[o] + Σᵢ x[i]·W[i, o]; the input neuron is the outer loop so
        // each update runs along a contiguous row of the weights, and the zeros ReLU
        // left behind are skipped outright.
        var y = (float[])layer.Bias.Clone();
        // Weights are laid out [in, out], so input i's weights are the contiguous span starting at
        // i·outs.
        int outs = layer.Out;
        for (int i = 0; i < x.Length; i++)
        {
            float v = x[i];
            // A zero input adds nothing to any output, so its row is skipped.
            if (v == 0) continue;
            Span<float> row = layer.Weights.AsSpan(i * outs, outs);
            for (int o = 0; o < outs; o++)
                y[o] += v * row[o];
        }
        return y;
    }

    static void Softmax(float[] x)
    {
        // Subtracting the maximum keeps every exponent at or below 1, so large scores cannot
        // overflow. For [1000, 999] the exponents become e⁰ and e⁻¹.
        float max = x.Max();
        double sum = 0;
        for (int i = 0; i < x.Length; i++)
            sum += x[i] = MathF.Exp(x[i] - max);
        for (int i = 0; i < x.Length; i++)
            x[i] = (float)(x[i] / sum);
    }

    static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Fails for a missing value, a non-number, a fraction or anything outside the int range,
    /// always raising InvalidDataException.
    /// </summary>
    static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.TryGetInt32(out int n)
            ? n : throw new InvalidDataException("\"" + name + "\" must be a whole number.");

    /// <summary>
    /// Chosen by "normalize": "image" (the default), "unit" or "none".
    /// </summary>
    enum Normalize
    {
        /// <summary>
        /// The image standardised: its own mean taken off, divided by its own spread.
        /// </summary>
        Image,

        /// <summary>0–255 taken into 0..1.</summary>
        Unit,

        /// <summary>The pixels as they are (0–255).</summary>
        None,
    }

    enum Kind { Conv, Relu, MaxPool, Dense, Softmax }

    /// <summary>
    /// Out is the output count for Conv and Dense. Size is the kernel side for Conv and the window
    /// side for MaxPool. Weights and Bias are empty for the other kinds.
    /// </summary>
    sealed record Layer(Kind Kind, int Out, int Size, float[] Weights, float[] Bias);
}
