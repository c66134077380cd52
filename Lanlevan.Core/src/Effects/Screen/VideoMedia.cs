/*
 * Runs a background decode loop that turns a video file into 32-bit pixel buffers and paces them
 * with two stopwatches. Decode opens a source reader through OpenReader and positions it with
 * Seek. It then reads samples one at a time, and every frame it keeps passes through Copy and
 * Pixels into a rented buffer that is published. OpenReader first tries the shared GPU manager and
 * falls back to a software-converting reader. Length reads the duration from a reader, and its
 * public overload starts and shuts down Media Foundation itself so it can be called on its own.
 * Every COM object obtained here is released in a finally or catch block.
 */
using NAudio.MediaFoundation;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Lanlevan.Core.Effects.Screen;

/// <summary>
/// Decodes a video with media foundation's source reader, converting frames to RGB32. When there is a
/// D3D manager the reader decodes and converts on the GPU, otherwise the software processor does. The
/// decoded frames are copied into pixel buffers and shown in step with the layer clock. Frames that
/// arrive too late are dropped while catching up.
/// </summary>
internal sealed class VideoMedia : MediaSource
{
    /// <summary>
    /// Special stream indices the source reader accepts in place of a real one: the first video
    /// stream, all streams, and the media source itself, which is the index used for presentation
    /// attributes such as the duration.
    /// </summary>
    internal const int FirstVideoStream = -4;
    private const int AllStreams = -2;
    private const int MediaSourceItself = -1;

    private string file;
    /// <summary>
    /// Seconds; Decode treats a negative start as zero.
    /// </summary>
    private double startSeconds;
    /// <summary>
    /// Seconds; zero or less means play to the end of the video.
    /// </summary>
    private double endSeconds;
    private bool loop;
    /// <summary>
    /// Widest frame in pixels, with 0 for full size; only the GPU path scales, so the software
    /// fallback always delivers full size.
    /// </summary>
    private int maxWidth;

    public VideoMedia(string file, double startSeconds, double endSeconds, bool loop, int maxWidth)
        : base(false)
    {
        this.file = file;
        this.startSeconds = startSeconds;
        this.endSeconds = endSeconds;
        this.loop = loop;
        this.maxWidth = maxWidth;
    }

    public override bool IsVideo => true;

    protected override void Decode()
    {
        // Matched by Shutdown in the outermost finally, so every exit path, including the early
        // return for a finished clip, shuts Media Foundation down again.
        MediaFoundationApi.Startup();
        try
        {
            IMFSourceReader reader = OpenReader(file, out int width, out int height, out int stride, maxWidth);
            // Width and Height are set before Opened is called and before any Copy runs, because
            // Copy sizes every frame copy from them.
            Width = width;
            Height = height;
            TimeSpan? length = Length(reader);
            TimeSpan start = TimeSpan.FromSeconds(Math.Max(0, startSeconds));
            TimeSpan play = endSeconds > 0 ? TimeSpan.FromSeconds(endSeconds) : TimeSpan.MaxValue;

            // Example: with a length of 10s and a start of 9.95s, 9.95 is at least 9.9, so start
            // becomes zero; an unknown length skips this check.
            if (length.HasValue && start >= length.Value - TimeSpan.FromMilliseconds(100))
            {
                start = TimeSpan.Zero; // a start at or past the end has no frame to land on
            }

            if (play <= start)
            {
                play = TimeSpan.MaxValue; // a bad range falls back to the whole video
            }

            // Seeking happens before Opened, so the first frame read is already near the requested
            // start.
            Seek(reader, start);
            Opened();
            try
            {
                // The clock counts from the first frame kept in the current pass and sets each
                // frame's due time; the wall stopwatch counts from the last frame actually shown.
                Stopwatch clock = Stopwatch.StartNew();
                bool started = false;
                TimeSpan first = TimeSpan.Zero;
                Stopwatch wall = Stopwatch.StartNew();
                while (!Stopping)
                {
                    // The sample time is in hundred-nanosecond units, the same unit as TimeSpan
                    // ticks, so it converts directly.
                    reader.ReadSample(FirstVideoStream, 0, out _, out MF_SOURCE_READER_FLAG flags, out ulong sampleTime, out IMFSample sample);
                    TimeSpan at = TimeSpan.FromTicks((long)sampleTime);

                    // A finite clip stops here and waits for the layer to end.
                    if (!loop && started && ((flags & MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0 || (sample != null && at >= play)))
                    {
                        if (sample != null)
                        {
                            Marshal.ReleaseComObject(sample);
                        }

                        // The return unwinds through the finally blocks, which release the reader
                        // and shut down Media Foundation; a pass that ends before any frame was
                        // kept skips this branch and reaches the reopen below.
                        Pause(TimeSpan.FromDays(1));
                        return;
                    }

                    // A looping clip seeks back to its start when it reaches its range end.
                    if ((flags & MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) == 0 && sample != null && at >= play && started)
                    {
                        Marshal.ReleaseComObject(sample);
                        // Flushing drops samples already queued past the range end, so none of
                        // them is delivered after the seek back.
                        reader.Flush(FirstVideoStream);
                        Seek(reader, start);
                        clock.Restart();
                        // With started cleared, the next kept frame becomes the new first frame
                        // and both stopwatches restart from it.
                        started = false;
                        continue;
                    }

                    // This is reached by a looping clip at the natural end of its stream, or by
                    // any clip whose pass ended before a frame was kept.
                    if ((flags & MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0)
                    {
                        if (sample != null)
                        {
                            Marshal.ReleaseComObject(sample);
                        }

                        Marshal.ReleaseComObject(reader);
                        // Width and Height from the first open stay in force and only the stride
                        // is refreshed; the same maxWidth gives the same scaling as before.
                        reader = OpenReader(file, out _, out _, out stride, maxWidth); // the stream ended, so reopen it to loop
                        Seek(reader, start);
                        clock.Restart();
                        started = false;
                        continue;
                    }

                    // A read with neither a sample nor end of stream is simply retried.
                    if (sample == null)
                    {
                        continue;
                    }

                    // The finally releases the sample on every path out of this block, including
                    // each continue.
                    try
                    {
                        // Example: a start of 5s gives a cutoff of 4.96s, so frames from a
                        // keyframe at 4.0s are skipped until one stamped at 4.96s or later
                        // arrives.
                        if (at < start - TimeSpan.FromMilliseconds(40))
                        {
                            continue; // the keyframe the seek landed on can be older than the position asked for
                        }

                        if (!started)
                        {
                            first = at;
                            clock.Restart();
                            wall.Restart();
                            started = true;
                        }

                        // This is the frame's due time, measured from the first kept frame of the
                        // current pass.
                        TimeSpan when = at - first;

                        // A frame more than 80ms late is dropped, unless none was shown for 100ms.
                        if (clock.Elapsed - when > TimeSpan.FromMilliseconds(80) && wall.ElapsedMilliseconds < 100)
                        {
                            // Example: a frame due at 1.00s with the clock at 1.09s is 90ms late,
                            // so it is dropped if the last frame was shown 50ms ago, but shown if
                            // that was 120ms ago.
                            continue; // drop late frames while catching up
                        }

                        // Wait until the frame is due, then show it.
                        Pause(when - clock.Elapsed);
                        // The stride comes from the current reader, which may have been reopened.
                        Copy(sample, stride);
                        wall.Restart();
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(sample);
                    }
                }
            }
            finally
            {
                Marshal.ReleaseComObject(reader);
            }
        }
        finally
        {
            MediaFoundationApi.Shutdown();
        }
    }

    private void Copy(IMFSample sample, int stride)
    {
        // The buffer comes from the base class and is either published or handed back, never left
        // with this method.
        byte[] pixels = Rent();
        if (Pixels(sample, stride, Width, Height, pixels))
        {
            Publish(pixels);
        }
        else
        {
            Return(new MediaSource.Frame(pixels)); // a short buffer keeps the frame it already had
        }
    }

    /// <summary>
    /// Copies an RGB32 sample out of one contiguous buffer, row by row since the stride can be negative,
    /// padded, or without any padding at all. Returns false at once if the sample's buffer is too short
    /// or <paramref name="pixels"/> is not at least width * height * 4 bytes.
    /// </summary>
    internal static bool Pixels(IMFSample sample, int stride, int width, int height, byte[] pixels)
    {
        // Merges a sample split across several buffers so that the pointer arithmetic below covers
        // one block of memory.
        sample.ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        try
        {
            buffer.Lock(out IntPtr data, out int _, out int length);
            try
            {
                // Example: a width of 640 gives 2560 bytes per row; with a padded stride of 2816,
                // the buffer must hold at least 2816 * (height - 1) + 2560 bytes.
                int row = width * 4;
                int step = Math.Abs(stride);
                if (step < row || length < step * (height - 1) + row || pixels.Length < row * height)
                {
                    return false;
                }

                // Only packed top-down rows allow one bulk copy.
                if (stride == row)
                {
                    Marshal.Copy(data, pixels, 0, row * height);
                }
                else
                {
                    for (int y = 0; y < height; y++)
                    {
                        // A negative stride means the rows run bottom up in memory, so output row
                        // y is read from memory row height - 1 - y, which turns the picture right
                        // side up.
                        int source = stride < 0 ? height - 1 - y : y;
                        Marshal.Copy(data + source * step, pixels, y * row, row);
                    }
                }

                return true;
            }
            finally
            {
                // The unlock runs even on the early false return, so the buffer never stays
                // locked.
                buffer.Unlock();
            }
        }
        finally
        {
            Marshal.ReleaseComObject(buffer);
        }
    }

    internal static void Seek(IMFSourceReader reader, TimeSpan at) // A negative position needs no seek at all.
    {
        if (at < TimeSpan.Zero)
        {
            return;
        }

        IntPtr position = Marshal.AllocHGlobal(24); // Takes a PROPVARIANT, variant type 20 (VT_I8) with little endian 64 bit hundred-nanosecond time
        try
        {
            // Zeroing leaves every byte outside the type and the value as zero.
            for (int i = 0; i < 24; i++)
            {
                Marshal.WriteByte(position, i, 0);
            }

            Marshal.WriteInt16(position, 20);
            // The value sits at offset 8, after the two-byte type and the reserved fields.
            Marshal.WriteInt64(position, 8, at.Ticks);
            // An empty time-format GUID asks for hundred-nanosecond units, which matches TimeSpan
            // ticks.
            reader.SetCurrentPosition(Guid.Empty, position);
        }
        finally
        {
            Marshal.FreeHGlobal(position);
        }
    }

    /// <summary>
    /// Opens the video's first stream as RGB32 frames, on <see cref="VideoGpu.Manager"/>'s device when
    /// there is one, and with the software processor when there is none or opening on it fails.
    /// <paramref name="maxWidth"/> is the most pixels wide the frames are scaled down to, 0 for full size.
    /// </summary>
    internal static IMFSourceReader OpenReader(string file, out int width, out int height, out int stride, int maxWidth = 0)
    {
        object manager = VideoGpu.Manager; // If there is none only the CPU path works.
        if (manager != null)
        {
            try
            {
                // Any failure on the GPU path is swallowed so that the software reader below can
                // still be tried.
                return OpenReader(file, manager, maxWidth, out width, out height, out stride);
            }
            catch (Exception) { }
        }

        // Passing 0 for maxWidth means the software path never scales.
        return OpenReader(file, null, 0, out width, out height, out stride);
    }

    /// <summary>
    /// Opens the file's first video stream as RGB32 frames, on <paramref name="manager"/>'s device when
    /// there is one.
    /// </summary>
    private static IMFSourceReader OpenReader(string file, object manager, int maxWidth, out int width, out int height, out int stride)
    {
        // The 3 is only the initial capacity, enough for the GPU path's three attributes.
        IMFAttributes attributes = MediaFoundationApi.CreateAttributes(3);
        // Hardware transforms on the manager's device when there is one.
        if (manager != null)
        {
            attributes.SetUnknown(D3DManager, manager);
            attributes.SetUINT32(HardwareTransforms, 1);
            attributes.SetUINT32(AdvancedVideoProcessing, 1);
        }
        else
        {
            attributes.SetUINT32(EnableVideoProcessing, 1);
        }

        IMFSourceReader reader;
        try
        {
            MediaFoundationInterop.MFCreateSourceReaderFromURL(file, attributes, out reader);
        }
        finally
        {
            // Whether or not the reader was created, the attributes are no longer needed.
            Marshal.ReleaseComObject(attributes);
        }
        IMFMediaType? type = null;
        try
        {
            // Deselecting every stream first leaves only video being decoded, so audio samples
            // never reach ReadSample.
            reader.SetStreamSelection(AllStreams, false);
            reader.SetStreamSelection(FirstVideoStream, true);

            type = MediaFoundationApi.CreateMediaType();
            type.SetGUID(MajorType, VideoMajor);
            type.SetGUID(SubType, Rgb32);
            // The native size is needed to keep the aspect ratio, and this request is only made
            // with a GPU manager.
            if (manager != null && maxWidth > 0)
            {
                reader.GetNativeMediaType(FirstVideoStream, 0, out IMFMediaType native);
                try
                {
                    native.GetUINT64(FrameSize, out long size);
                    // The frame size packs the width into the upper 32 bits and the height into
                    // the lower 32.
                    int nativeWidth = (int)(size >> 32);
                    int nativeHeight = (int)(size & 0xFFFFFFFF);
                    if (nativeWidth > maxWidth && nativeHeight > 0)
                    {
                        // The scaled height keeps the aspect ratio, rounded to an even number.
                        int resizedHeight = Math.Max(2, (int)Math.Round((double)nativeHeight * maxWidth / nativeWidth / 2) * 2);
                        // Example: 1920x1080 with a maxWidth of 1000 gives 1080 * 1000 / 1920 / 2
                        // = 281.25, which rounds to 281 and doubles to 562, so 1000x562 is
                        // requested.
                        type.SetUINT64(FrameSize, ((long)maxWidth << 32) | (uint)resizedHeight);
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(native);
                }
            }

            reader.SetCurrentMediaType(FirstVideoStream, IntPtr.Zero, type);
            Marshal.ReleaseComObject(type);
            type = null;

            // The actual output format is read back, since the size and stride the reader settles
            // on can differ from the request.
            reader.GetCurrentMediaType(FirstVideoStream, out IMFMediaType current);
            try
            {
                current.GetUINT64(FrameSize, out long size);
                width = (int)(size >> 32);
                height = (int)(size & 0xFFFFFFFF);
                try
                {
                    current.GetUINT32(DefaultStride, out stride); // The output rows can be padded or run bottom up
                }
                catch (COMException)
                {
                    stride = width * 4; // no stride given, so the rows are packed top down
                }
            }
            finally
            {
                Marshal.ReleaseComObject(current);
            }

            // A zero or negative size would make every pixel copy meaningless, so opening fails
            // here instead.
            if (width <= 0 || height <= 0)
            {
                throw new InvalidDataException("the video has no picture in it");
            }

            return reader;
        }
        catch
        {
            // On any failure the reader is released before rethrowing, so a failed open leaves no
            // COM object behind; the attributes were already released.
            if (type != null)
            {
                Marshal.ReleaseComObject(type);
            }

            Marshal.ReleaseComObject(reader);
            throw;
        }
    }

    /// <summary>
    /// How long the video is, null when media foundation does not know. The duration attribute is a
    /// PROPVARIANT in hundred-nanosecond ticks, a VT_UI8 followed by an eight byte value, read straight
    /// out of a little buffer.
    /// </summary>
    public static TimeSpan? Length(string file)
    {
        MediaFoundationApi.Startup();
        try
        {
            // No attributes are passed, so this reader does no conversion, which is enough for
            // reading the duration.
            MediaFoundationInterop.MFCreateSourceReaderFromURL(file, null, out IMFSourceReader reader);
            try
            {
                return Length(reader);
            }
            finally
            {
                Marshal.ReleaseComObject(reader);
            }
        }
        finally
        {
            MediaFoundationApi.Shutdown();
        }
    }

    private static TimeSpan? Length(IMFSourceReader reader)
    {
        // The buffer is zeroed so that a type left unwritten reads as zero and not as 21.
        IntPtr value = Marshal.AllocHGlobal(24);
        try
        {
            for (int i = 0; i < 24; i++)
            {
                Marshal.WriteByte(value, i, 0);
            }

            // Any nonzero result from the call counts as an unknown duration.
            if (reader.GetPresentationAttribute(MediaSourceItself, Duration, value) != 0)
            {
                return null;
            }

            return Marshal.ReadInt16(value) == 21 ? TimeSpan.FromTicks(Marshal.ReadInt64(value, 8)) : null; // VT_UI8
        }
        finally
        {
            Marshal.FreeHGlobal(value);
        }
    }

    /// <summary>
    /// The reader attributes: <see cref="D3DManager"/> with <see cref="HardwareTransforms"/> and
    /// <see cref="AdvancedVideoProcessing"/> decode and convert on the GPU, <see cref="EnableVideoProcessing"/>
    /// alone lets the software processor convert and resize.
    /// </summary>
    private static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    private static readonly Guid AdvancedVideoProcessing = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
    private static readonly Guid HardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0");
    private static readonly Guid D3DManager = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");

    /// <summary>
    /// These are the media type keys and values used to request RGB32 video and to read back the
    /// frame size, stride and duration.
    /// </summary>
    private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid SubType = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid VideoMajor = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid Duration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
}
