/*
 * Declares the cache of GPU encoder probe results, keyed by probe key.
 */

namespace BraroLix;

public partial class MainWindow
{
    /// <summary>
    /// Holds at most one GpuEncoderProbe per GpuEncoderProbeKey. Assigning through the indexer
    /// replaces an existing entry, while Add with an existing key throws.
    /// </summary>
    private readonly Dictionary<GpuEncoderProbeKey, GpuEncoderProbe> _gpuEncoderProbes = new();
}
