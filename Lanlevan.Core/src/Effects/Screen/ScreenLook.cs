/*
 * Builds the overlay looks as records that pair an HLSL pixel shader body with flags telling the
 * host how to run it. The flags say whether it reads a captured frame, whether it animates,
 * whether that frame is frozen or mipmapped, whether it blends, and how many seconds Amount takes
 * to rise and fall. Each body relies on the names declared in Header: Screen, Linear, and the
 * Frame buffer with Size, Time, Seed, Params and Amount. Random choices such as HalfCover's cut,
 * SpinningHalf's direction and ShiftColors's starting hue are rolled once per factory call and
 * reach the shader only through P0. A media look binds its media as the shader's texture instead
 * of a capture.
 */
namespace Lanlevan.Core.Effects.Screen;

/// <summary>
/// What over a window is doing the showing: a pixel shader, and whatever it needs.
///
/// Every one of the screen's looks is a pixel shader written after the shared `Header`.
/// `Params` is four values whose meaning depends on the look: a colour, a spin direction,
/// three separate things, whatever it wants.
/// </summary>
public sealed record ScreenLook(
    string Pixel,
    bool Captures,
    bool Animated = false,
    // Params.x/y/z/w in the shader: a spare number each, whatever the look does with it.
    // Named so nothing has to read a four-tuple and remember which was which.
    float P0 = 0,
    float P1 = 0,
    float P2 = 0,
    float P3 = 0,
    // Frozen once, when the frame is captured.
    bool Freeze = false,
    // The captured frame as a mip chain rather than one copy of it, for a look that
    // samples it at several sizes.
    bool Mips = false,
    bool Opaque = false,
    // Whatever is under the piece shows through wherever this draws nothing.
    bool Blends = false,
    // Seconds, coming in and going out.
    double RampIn = 0,
    double RampOut = 0,
    // A piece of media shown over the window: a picture, or a video playing on it.
    // When set it is the texture the shader looks at.
    MediaSource? Media = null)
{
    /// <summary>
    /// What a shader's preamble is: the texture it works over, and the numbers the host
    /// gives it - the size, the clock, the random number, and the look's own four.
    /// </summary>
    public const string Header = """
        Texture2D Screen : register(t0);
        SamplerState Linear : register(s0);

        cbuffer Frame : register(b0)
        {
            float2 Size;
            float Time;
            float Seed;
            float4 Params;
            float Amount;
            float3 Unused;
        };

        """;

    /// <summary>
    /// A flat colour, over the whole screen.
    /// </summary>
    public static ScreenLook Solid(float r, float g, float b) => new("""float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target { return float4(Params.xyz * Amount, Amount); }""", Captures: false, P0: r, P1: g, P2: b, RampIn: In, RampOut: Out);

    /// <summary>
    /// The common ramp times in seconds, 0.6 coming in and 0.45 going out, used by Solid,
    /// SpinningHalf and Invert. Other looks borrow them in other roles: HalfCover uses Out as its
    /// ramp-in, and Peephole, Flip and ShiftColors use In as their ramp-out. Changing either value
    /// therefore retimes all of those looks.
    /// </summary>
    private const double In = 0.6, Out = 0.45;

    /// <summary>
    /// Half the screen covered, cut a different way each time - from any of its sides, or
    /// diagonally from one of its corners. The cut is rolled per call; `Params.x` picks it.
    /// </summary>
    public static ScreenLook HalfCover() => new($$"""
        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            // How far the black edge has come: from the screen's edge (0) to the middle (1).
            float a = Amount;
            int variant = (int)Params.x;
            bool covered =
                variant == 0 ? uv.y < 0.5 * a :
                variant == 1 ? uv.y >= 1 - 0.5 * a :
                variant == 2 ? uv.x < 0.5 * a :
                variant == 3 ? uv.x >= 1 - 0.5 * a :
                variant == 4 ? uv.x + uv.y < a :
                variant == 5 ? uv.x + uv.y >= 2 - a :
                variant == 6 ? uv.x - uv.y >= 1 - a :
                               uv.y - uv.x > 1 - a;

            return covered ? float4(0, 0, 0, 1) : float4(0, 0, 0, 0);
        }
        """, Captures: false, P0: Random.Shared.Next(8), RampIn: Out, RampOut: 0.35);

    /// <summary>
    /// Everything is black but a round hole around the middle - you play through
    /// somewhere too small to be looking at the whole screen.
    /// </summary>
    public static ScreenLook Peephole() => new("""
        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            // In pixels from the middle, so the hole is round on any screen.
            float2 p = (uv - 0.5) * Size;
            float far = length(Size) * 0.5;
            float hole = min(Size.x, Size.y) * 0.12;
            float radius = lerp(far + 2, hole, Amount);

            float a = saturate(length(p) - radius + 0.5);
            return float4(0, 0, 0, a);
        }
        """, Captures: false, RampIn: 0.9, RampOut: In);

    /// <summary>
    /// A half of the screen flying round on itself, coming in and going away like the
    /// others: black on one side of a line through the middle, nothing on the other,
    /// and the line turning.
    /// </summary>
    public static ScreenLook SpinningHalf() => new("""
        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            float2 p = (uv - 0.5) * Size;
            float far = length(Size) * 0.5;

            // A full turn every eight seconds or so, speeding up a little as it goes.
            float way = Params.x;
            float angle = Seed * 6.2831853 + way * (Time * 0.75 + Time * Time * 0.012);
            float2 n = float2(cos(angle), sin(angle));

            // In from beyond the corner, to the middle.
            float edge = (1 - Amount) * (far + 2);
            float a = saturate(dot(p, n) - edge + 0.5);
            return float4(0, 0, 0, a);
        }
        """, Captures: false, Animated: true, P0: Random.Shared.Next(2) == 0 ? -1 : 1,
        RampIn: In, RampOut: Out);

    /// <summary>
    /// The bright parts of the screen go out first, the dark parts after - gone in
    /// stages, not one flat black.
    /// </summary>
    public static ScreenLook LightsOut() => new("""
        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            float3 c = Screen.Sample(Linear, uv).rgb;
            float light = dot(c, float3(0.2126, 0.7152, 0.0722));

            // Above everything before it has come in; down in the shadows once it has, so only
            // the darkest parts are left.
            float cutoff = lerp(1.05, 0.27, Amount);

            float black = smoothstep(cutoff - 0.03, cutoff + 0.03, light);
            return float4(c * (1 - black), 1);
        }
        """, Captures: true, RampIn: 1.4, RampOut: 0.9);

    /// <summary>
    /// The frame turns about the middle, up to upside down, shrinking halfway through;
    /// whatever falls outside the turned frame is black.
    /// </summary>
    public static ScreenLook Flip() => new("""
        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            float a = Amount;
            float turn = 3.14159265 * a;
            float shrink = 1 - 0.35 * sin(turn);

            // In pixels about the middle, so the turn is round and not squashed by the aspect.
            float2 p = (uv - 0.5) * Size / shrink;
            float s = sin(turn), c = cos(turn);
            float2 q = float2(c * p.x + s * p.y, -s * p.x + c * p.y);
            float2 src = q / Size + 0.5;

            if (any(src < 0) || any(src > 1))
                return float4(0, 0, 0, 1);

            return float4(Screen.Sample(Linear, src).rgb, 1);
        }
        """, Captures: true, RampIn: 0.7, RampOut: In);

    /// <summary>
    /// A white screen with an afterimage - what a flashbang sting actually looks like.
    ///
    /// The white holds for a beat, then dies away over a good chunk of the effect; what is
    /// left of the frozen frame comes back underneath it, brighter and washed out, lingering
    /// the way a dazzled eye keeps a burn. The seconds are how long all of that takes.
    /// </summary>
    public static ScreenLook Flashbang(double seconds) => new("""
        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            float total = max(Params.x, 0.5);
            float hold = min(0.5, total * 0.15);

            // The white: held, then gone over the next ~40% of the effect.
            float w = saturate((Time - hold) / max(total * 0.4, 0.01));
            float white = 1 - w * w * (3 - 2 * w);

            // The afterimage: over the whole rest of it, and eased so it lingers before it goes.
            float f = saturate((Time - hold) / max(total - hold, 0.01));
            float after = (1 - f) * (1 - f) * 0.9;

            // Burned in: brighter and washed out, the way an afterimage looks.
            float3 frame = Screen.Sample(Linear, uv).rgb;
            float grey = dot(frame, float3(0.299, 0.587, 0.114));
            frame = saturate(lerp(frame, grey.xxx, 0.35) * 1.25 + 0.08);

            // White over the frozen frame over the game, all premultiplied.
            float alpha = white + after * (1 - white);
            float3 colour = white.xxx + frame * after * (1 - white);
            return float4(colour, alpha);
        }
        """, Captures: true, Animated: true, P0: (float)seconds, Freeze: true, Blends: true);

    /// <summary>
    /// A bare sting of white with no afterimage.
    /// </summary>
    public static ScreenLook WhiteFlash(double seconds) => new("""
        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            float total = max(Params.x, 0.5);
            float hold = min(0.6, total * 0.25);
            float fade = saturate((Time - hold) / max(total - hold, 0.01));

            // Eased, so the last of the white lingers the way an afterimage does.
            float a = 1 - fade * fade * (3 - 2 * fade);
            return float4(a, a, a, a);
        }
        """, Captures: false, Animated: true, P0: (float)seconds);

    /// <summary>
    /// The picture goes out of focus, climbing the captured frame's mip chain as it comes in.
    /// </summary>
    public static ScreenLook Blur() => new("""
        // A cubic B-spline in four bilinear fetches: each lands between two texels at the point
        // where bilinear weighting reproduces the spline's weights for both.
        float3 Smooth(float2 uv, uint level)
        {
            uint w, h, levels;
            Screen.GetDimensions(level, w, h, levels);

            float2 size = float2(w, h);
            float2 p = uv * size - 0.5;
            float2 f = frac(p);
            p -= f;

            float2 f2 = f * f;
            float2 f3 = f2 * f;
            float2 w0 = (1 - 3 * f + 3 * f2 - f3) / 6;
            float2 w1 = (4 - 6 * f2 + 3 * f3) / 6;
            float2 w2 = (1 + 3 * f + 3 * f2 - 3 * f3) / 6;
            float2 w3 = f3 / 6;

            float2 s0 = w0 + w1;
            float2 c0 = (p - 0.5 + w1 / s0) / size;
            float2 c1 = (p + 1.5 + w3 / (w2 + w3)) / size;

            float3 a = Screen.SampleLevel(Linear, float2(c0.x, c0.y), level).rgb;
            float3 b = Screen.SampleLevel(Linear, float2(c1.x, c0.y), level).rgb;
            float3 c = Screen.SampleLevel(Linear, float2(c0.x, c1.y), level).rgb;
            float3 d = Screen.SampleLevel(Linear, float2(c1.x, c1.y), level).rgb;

            return lerp(lerp(d, c, s0.x), lerp(b, a, s0.x), s0.y);
        }

        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            // Climbing the mip chain as it comes in, each smaller copy blended into the next, so
            // it goes out of focus rather than dissolving into a blurred copy. All the way in it
            // is two sizes mixed: the smaller one for the width of the blur, the larger one so it
            // does not wash everything into flat colour.
            float level = Amount * 4.6;

            if (level < 0.02)
                return float4(Screen.SampleLevel(Linear, uv, 0).rgb, 1);

            uint low = min((uint)level, 4);
            return float4(lerp(Smooth(uv, low), Smooth(uv, low + 1), level - low), 1);
        }
        """, Captures: true, Mips: true, RampIn: 0.9, RampOut: Out);

    /// <summary>
    /// What was on the screen when the effect ran stays up until it is finished with.
    /// </summary>
    public static ScreenLook FreezeFrame() => new("""
        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            return float4(Screen.Sample(Linear, uv).rgb, 1);
        }
        """, Captures: true, Freeze: true);

    /// <summary>
    /// The whole screen inverted, coming in and going out with the ramp.
    /// </summary>
    public static ScreenLook Invert() => new("""
        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            float3 c = Screen.Sample(Linear, uv).rgb;
            return float4(lerp(c, 1 - c, Amount), 1);
        }
        """, Captures: true, RampIn: In, RampOut: Out);

    /// <summary>
    /// Colours cycling, hard.
    ///
    /// The hue turns about the grey axis without stopping, rippling across the screen,
    /// with the colour and the gamma pushed up the further in it is.
    /// </summary>
    public static ScreenLook ShiftColors() => new("""
        float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
        {
            float3 c = Screen.Sample(Linear, uv).rgb;
            float a = Amount;
            float t = Time;

            // Rotation about the grey axis in YIQ space: a hue turn that keeps luminance.
            float y = dot(c, float3(0.299, 0.587, 0.114));
            float i = dot(c, float3(0.596, -0.274, -0.322));
            float q = dot(c, float3(0.211, -0.523, 0.312));

            // A turn that never stops, rippling across the screen.
            float wave = sin(uv.x * 7.0 + t * 1.7) + cos(uv.y * 5.0 - t * 1.3) + sin((uv.x + uv.y) * 4.0 + t * 2.3);
            float angle = a * (Params.x + t * 3.2 + wave * 1.1);

            // Colour pushed way past natural, more the further in it is.
            float boost = 1 + 1.8 * a;
            float ni = (i * cos(angle) - q * sin(angle)) * boost;
            float nq = (i * sin(angle) + q * cos(angle)) * boost;

            // Even the greys get a colour of their own, cycling with the waves.
            ni += a * 0.18 * sin(t * 2.1 + wave);
            nq += a * 0.18 * cos(t * 1.7 - wave);

            float3 rgb = saturate(float3(
                y + 0.956 * ni + 0.621 * nq,
                y - 0.272 * ni - 0.647 * nq,
                y - 1.106 * ni + 1.703 * nq));

            // And the gamma way up: the darks lift and everything glows.
            rgb = pow(rgb, 1.0 / lerp(1.0, 3.4, a));

            return float4(rgb, 1);
        }
        """, Captures: true, Animated: true, P0: (float)(Random.Shared.NextDouble() * Math.Tau),
        RampIn: 1.2, RampOut: In);

    /// <summary>
    /// A piece of media over the screen. The fade is 0 for none, 1 for fading away over
    /// the whole time, 2 for coming in and going out. `Params` are: opacity, the shape
    /// flags (1 fills and crops, 2 is a video, 4 stretches to the screen's shape), the
    /// fade, and how long. Filling covers the window rather than sitting in it, cropped
    /// to the middle so its shape survives.
    /// </summary>
    public static ScreenLook ShowMedia(MediaSource media, bool fill, bool stretch, double opacity, MediaFade fade, double seconds)
    {
        // The media is fitted by comparing aspect ratios: ratio is the texture's width/height
        // divided by the screen's. For a 512x512 picture on a 1920x1080 screen, ratio is 1/1.778,
        // about 0.5625. Without fill, size is (0.5625, 1), so the picture spans the middle 56% of
        // the width and the sides return transparent. With fill, size is (1, 1.778), so m.y only
        // covers about 0.22 to 0.78 of the picture and its top and bottom are cropped. The result
        // multiplies every channel, alpha included, by opacity, fade and Amount, so the colour
        // stays premultiplied.
        const string pixel = """
            float4 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
            {
                uint w, h, levels;
                Screen.GetDimensions(0, w, h, levels);

                // Its own shape, fitted inside the screen or covering it, centred either way - or
                // pulled out to the screen's shape, however much that squashes it.
                int how = (int)Params.y;
                bool fill = (how & 1) != 0;
                bool video = (how & 2) != 0;
                bool stretch = (how & 4) != 0;
                float ratio = ((float)w / h) / (Size.x / Size.y);
                float2 size = stretch ? float2(1, 1) : (ratio > 1) != fill ? float2(1, 1 / ratio) : float2(ratio, 1);
                float2 m = (uv - 0.5) / size + 0.5;

                if (any(m < 0) || any(m > 1))
                    return float4(0, 0, 0, 0);

                float4 c = Screen.Sample(Linear, m);

                // A video covers what it is over.
                if (video)
                    c.a = 1;

                float total = max(Params.w, 0.1);
                int fade = (int)Params.z;
                float k = 1;

                if (fade == 1)
                {
                    // Fading away: all there at first, gone by the end, lingering a little.
                    float f = saturate(Time / total);
                    k = 1 - f * f;
                }
                else if (fade == 2)
                {
                    float rise = min(1.0, total * 0.25);
                    float fall = min(1.5, total * 0.3);
                    k = min(saturate(Time / rise), saturate((total - Time) / fall));
                    k = k * k * (3 - 2 * k);
                }

                return c * (Params.x * k * Amount);
            }
            """;

        // P1 packs the shader's flags: 4 for stretch, 2 for a video and 1 for fill, with fill left
        // out whenever stretch is set. A filled video that is not stretched gives 0+2+1 = 3. P2 is
        // the MediaFade cast to int, and the shader's fade branches compare it with 1 and 2.
        // Opacity is clamped, so 0 becomes 0.05 and 1.5 becomes 1. RampIn stays 0, so the media
        // appears at once. RampOut is 0.2 only when there is a fade.
        return new ScreenLook(pixel, Captures: false, Animated: true,
            P0: (float)Math.Clamp(opacity, 0.05, 1), P1: (stretch ? 4 : 0) + (media.IsVideo ? 2 : 0) + (!fill || stretch ? 0 : 1), P2: (int)fade, P3: (float)seconds,
            RampOut: fade == MediaFade.None ? 0 : 0.2, Media: media);
    }
}
