using BraroLix;
using Xunit;

public class FfmpegCommandTests
{
    [Fact]
    public void GoLiveCommandReadsAudioThenVideoPipeAndPublishesFlv()
    {
        var args = FfmpegCommand.Build(new FfmpegOptions("s16le", 48000, 2, 30, new BgraFrameLayout(1280, 720),
            "unix:/tmp/CoreFxPipe_v", VideoEncoder.Cpu, 4000, "rtmp://127.0.0.1/live/key"));
        Assert.Contains("-video_size 1280x720 -i \"unix:/tmp/CoreFxPipe_v\"", args);
        Assert.Contains("libx264", args);
        Assert.True(args.IndexOf("-f s16le", StringComparison.Ordinal) < args.IndexOf("-f rawvideo", StringComparison.Ordinal));
        Assert.EndsWith("rtmp://127.0.0.1/live/key\"", args.TrimEnd());
    }

    [Fact]
    public void HardwareVendorsMapToEncodersAndUnknownVendorsAreDropped()
    {
        Assert.Equal([VideoEncoder.Nvenc, VideoEncoder.Amf], FfmpegCommand.HardwareEncoders([0x10DE, 0x8086, 0x1002]));
        Assert.Contains("h264_nvenc", FfmpegCommand.VideoEncoderArguments(VideoEncoder.Nvenc, 30, 4000));
    }

    [Fact]
    public void OutputSizeFitsTheLimitWithoutUpscalingAndStaysEven()
    {
        Assert.Equal(new BgraFrameLayout(1152, 720), FfmpegCommand.ResolveOutputSize(1920, 1200, "1280x720"));
        Assert.Equal(new BgraFrameLayout(1364, 766), FfmpegCommand.ResolveOutputSize(1365, 767, null));
        Assert.Equal(new BgraFrameLayout(800, 600), FfmpegCommand.ResolveOutputSize(800, 600, "1920x1080"));
    }

    [Fact]
    public void SmallerSourceIsCentredOverOpaqueBlack()
    {
        var layout = new BgraFrameLayout(4, 2);
        var source = Enumerable.Repeat((byte)0x7F, 2 * 2 * 4).ToArray();
        var frame = new byte[layout.FrameBytes];
        layout.CopyFrom(source, 8, 2, 2, frame);
        var pixels = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(frame).ToArray();
        Assert.Equal([0xFF000000u, 0x7F7F7F7Fu, 0x7F7F7F7Fu, 0xFF000000u], pixels[..4]);
        Assert.Throws<ArgumentException>(() => layout.CopyFrom(source, 8, 2, 2, new byte[3]));
    }
}
