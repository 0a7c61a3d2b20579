/*
 * Declares three fields for the last ffmpeg frame, speed and FPS. The frame starts at -1 and both
 * rates start at NaN, which compares unequal to every number, itself included.
 */

namespace BraroLix;

public partial class MainWindow
{
    private int _lastFfmpegFrame = -1;
    private double _lastFfmpegSpeed = double.NaN;
    private double _lastFfmpegFps = double.NaN;
}
