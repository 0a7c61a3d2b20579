/*
 * Turns capture settings into one ffmpeg argument string: audio arrives on standard input as input
 * 0, raw BGRA video comes from a named pipe as input 1, and both are encoded to H.264 and AAC and
 * published as FLV. Build calls VideoEncoderArguments for the video encoder block, which adds a
 * two-second keyframe interval and a constant bitrate to whichever encoder is chosen.
 * HardwareEncoders and EncoderName map vendor IDs to encoders and display names, and
 * IsVideoEncoderOpenFailure spots the log line for an encoder that failed to open.
 * ResolveOutputSize parses an optional limit such as "1280x720" and scales the source down to fit
 * it, keeping both sides even.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BraroLix;

/// <summary>
/// BitrateK is in kilobits per second and also sets the video maxrate and bufsize.
/// </summary>
internal sealed record FfmpegOptions(
    string AudioFormat,
    int AudioRate,
    int AudioChannels,
    int Fps,
    BgraFrameLayout VideoFrame,
    string VideoPipePath,
    VideoEncoder Encoder,
    int BitrateK,
    string PublishUrl);

internal static class FfmpegCommand
{
    internal static string Build(FfmpegOptions o)
    {
        // Format, pixel layout, rate and size are all given explicitly, so probing is cut to the
        // minimum and encoding can start without waiting on the pipe.
        string inputArgs =
            $"-thread_queue_size 16 " +
            $"-analyzeduration 0 -probesize 32 -fpsprobesize 0 " +
            $"-f rawvideo -pix_fmt bgra -framerate {o.Fps} -video_size {o.VideoFrame.Width}x{o.VideoFrame.Height} -i {QuoteArgument(o.VideoPipePath)} ";

        string ffmpegOutputArgs =
            "-rtmp_live live -tls_verify 1 " +
            "-muxdelay 0 -muxpreload 0 ";

        // no -re: don't pace frames to wall clock; pace from their own PTS.
        string timingArgs = "-fflags +genpts";
        // Arguments starting with expr: are quoted so the expression stays a single command-line
        // argument.
        string encoderArgs = string.Join(
            " ",
            VideoEncoderArguments(o.Encoder, o.Fps, o.BitrateK).Select((arg) =>
                arg.StartsWith("expr:", StringComparison.Ordinal) ? "\"" + arg + "\"" : arg));

        // The audio pipe is declared first, so it is input 0 and the video pipe is input 1; the
        // two -map options depend on that order.
        return
            "-hide_banner -loglevel info -stats_period 1.0 -progress pipe:2 -nostats " +
            $"{timingArgs} " +
            $"-thread_queue_size 512 -f {o.AudioFormat} -ar {o.AudioRate} -ac {o.AudioChannels} -i pipe:0 " +
            inputArgs +
            "-map 1:v:0 " +
            "-map 0:a:0 " +
            "-vf \"format=yuv420p\" " +
            $"{encoderArgs} " +
            "-af aresample=async=1:min_hard_comp=0.100:first_pts=0 -c:a aac -b:a 128k -ar 48000 -ac 2 " +
            ffmpegOutputArgs +
            $"-rw_timeout 10000000 -f flv {QuoteArgument(o.PublishUrl)}";
    }

    /// <summary>
    /// Backslashes directly before a quote or at the end of the value are doubled and each quote
    /// becomes \", so C:\dir\ becomes "C:\dir\\" and its trailing backslash can't escape the
    /// closing quote.
    /// </summary>
    private static string QuoteArgument(string? value)
    {
        string escaped = Regex.Replace(
            value ?? string.Empty,
            @"(\\*)(""|\z)",
            (m) => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value.Length > 0 ? "\\\"" : string.Empty));
        return "\"" + escaped + "\"";
    }

    internal static string[] VideoEncoderArguments(VideoEncoder encoder, int fps, int bitrateK)
    {
        // Cpu and any other value fall through to libx264; both hardware encoders get constant
        // bitrate and no B-frames.
        string[] providerArgs = encoder switch
        {
            VideoEncoder.Nvenc => ["-c:v", "h264_nvenc", "-preset", "p3", "-rc", "cbr", "-bf", "0"],
            VideoEncoder.Amf => ["-c:v", "h264_amf", "-usage", "ultralowlatency", "-rc", "cbr", "-bf", "0"],
            _ => ["-c:v", "libx264", "-preset", "veryfast", "-tune", "zerolatency", "-x264-params", "sliced-threads=0:threads=8"],
        };

        // 2-second GOP, applied after the provider options so it covers the
        // nvenc/amf hardware encoders too.
        //
        // `-force_key_frames expr:gte(t,n_forced*2)` forces a keyframe every
        // 2 seconds, so hardware encoders keep the same keyframe interval even
        // if their GOP timing drifts.
        //
        // `-sc_threshold 0` turns off scene-cut detection, so no extra
        // content-driven keyframes appear between the forced ones.
        string fpsStr = (fps * 2).ToString(CultureInfo.InvariantCulture);
        // Example: fps 30 and bitrate 4000 give -g 60, -b:v and -maxrate 4000k, and -bufsize
        // 8000k.
        string bitrateStr = bitrateK.ToString(CultureInfo.InvariantCulture) + "k";
        string bufsizeStr = (bitrateK * 2).ToString(CultureInfo.InvariantCulture) + "k";

        return
        [
            .. providerArgs,
            "-pix_fmt", "yuv420p",
            "-g", fpsStr,
            "-keyint_min", fpsStr,
            "-sc_threshold", "0",
            "-force_key_frames", "expr:gte(t,n_forced*2)",
            "-b:v", bitrateStr,
            "-maxrate", bitrateStr,
            "-bufsize", bufsizeStr,
        ];
    }

    /// <summary>
    /// Unknown IDs become Cpu and are filtered out, and Distinct keeps first-seen order, so
    /// [0x10DE, 0x1002, 0x10DE] yields Nvenc then Amf; an empty or all-unknown list yields nothing.
    /// </summary>
    internal static IEnumerable<VideoEncoder> HardwareEncoders(IEnumerable<uint> preferredVendors)
    {
        return preferredVendors
            .Select((vendor) => vendor switch
            {
                0x1002 => VideoEncoder.Amf,
                0x10DE => VideoEncoder.Nvenc,
                _ => VideoEncoder.Cpu,
            })
            .Where((encoder) => encoder != VideoEncoder.Cpu)
            .Distinct();
    }

    /// <summary>
    /// The fallback matches VideoEncoderArguments, where anything other than Nvenc or Amf uses
    /// libx264.
    /// </summary>
    internal static string EncoderName(VideoEncoder encoder)
    {
        return encoder switch
        {
            VideoEncoder.Nvenc => "NVENC",
            VideoEncoder.Amf => "AMF",
            _ => "x264",
        };
    }

    /// <summary>
    /// Both the output-stream prefix and the message text are required, so other lines that mention
    /// the error don't match.
    /// </summary>
    internal static bool IsVideoEncoderOpenFailure(string line)
    {
        return line.StartsWith("[vost#", StringComparison.Ordinal) &&
               line.Contains("Error while opening encoder", StringComparison.Ordinal);
    }

    /// <summary>
    /// Unknown formats fall back to 4 bytes, the same as the 32-bit formats.
    /// </summary>
    internal static int BytesPerSampleForFfmpegFormat(string audioFmt)
    {
        return audioFmt switch
        {
            "s16le" => 2,
            "s24le" => 3,
            "s32le" => 4,
            "f32le" => 4,
            _ => 4,
        };
    }

    /// <summary>
    /// Width and height may be separated by :, x, X or ×, with spaces around them; a single part,
    /// three parts, non-numbers, or zero or negative values all return false. The outputs are only
    /// meaningful when the method returns true.
    /// </summary>
    internal static bool TryParseResolutionLimit(string? resItem, out int maxWidth, out int maxHeight)
    {
        maxWidth = 0;
        maxHeight = 0;
        string value = (resItem ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value)) return false;

        string[] parts = value.Split(
            [':', 'x', 'X', '×'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2) return false;

        return int.TryParse(parts[0], out maxWidth) &&
               int.TryParse(parts[1], out maxHeight) &&
               maxWidth > 0 &&
               maxHeight > 0;
    }

    /// <summary>
    /// Without a valid limit, the source is only rounded down to even sizes, so 1365x767 becomes
    /// 1364x766.
    /// </summary>
    internal static BgraFrameLayout ResolveOutputSize(int sourceWidth, int sourceHeight, string? resItem)
    {
        if (!TryParseResolutionLimit(resItem, out int maxWidth, out int maxHeight))
            return new BgraFrameLayout(MakeEven(sourceWidth), MakeEven(sourceHeight));

        return FitEven(sourceWidth, sourceHeight, maxWidth, maxHeight);
    }

    /// <summary>
    /// Clearing the low bit rounds odd values down, as yuv420p needs even sizes; the floor of 2
    /// covers zero and negative input, so 7 becomes 6 and 0 becomes 2.
    /// </summary>
    private static int MakeEven(int value)
    {
        return Math.Max(2, value & ~1);
    }

    private static BgraFrameLayout FitEven(int sourceWidth, int sourceHeight, int maxWidth, int maxHeight)
    {
        // If the source size is unusable, the limit itself becomes the output size.
        if (sourceWidth <= 0 || sourceHeight <= 0) return new BgraFrameLayout(MakeEven(maxWidth), MakeEven(maxHeight));
        // The tighter ratio makes both sides fit, and the cap at 1 prevents upscaling; for
        // example, 1920x1200 into 1280x720 takes min(0.667, 0.6) = 0.6, which gives 1152x720.
        double scale = Math.Min((double)maxWidth / sourceWidth, (double)maxHeight / sourceHeight);
        scale = Math.Min(scale, 1.0);

        int width = MakeEven((int)Math.Round(sourceWidth * scale));
        int height = MakeEven((int)Math.Round(sourceHeight * scale));
        return new BgraFrameLayout(width, height);
    }
}
