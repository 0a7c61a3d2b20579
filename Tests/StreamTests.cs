using BraroLix;
using Xunit;

public class StreamTests
{
    [Fact]
    public async Task FfmpegProgressOutputConfirmsPublishing()
    {
        var progress = new StreamPublishProgress();
        foreach (var line in new[] { "frame=0", "out_time=00:00:00.000000", "progress=continue",
                     "frame=12", "fps=29.9", "out_time=00:00:00.400000", "speed=1.01x", "progress=continue" })
            progress.Observe(line);
        Assert.True(await progress.Started);
    }
}
