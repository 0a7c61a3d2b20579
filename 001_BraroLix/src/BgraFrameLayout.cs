/*
 * Fills a tightly packed BGRA buffer of Width×Height from a source surface. Same-size frames are
 * copied in one block or row by row. Other sizes are sampled nearest-neighbour into a centered
 * rectangle, never enlarged, over opaque black.
 */
using System.Runtime.InteropServices;

namespace BraroLix;

/// <summary>
/// Pure BGRA pixel math for preview frame handling. Holds no UI / D3D / image
/// resources; fully unit-testable. The letterbox math (scale-to-fit, centered)
/// is exact.
/// </summary>
internal readonly record struct BgraFrameLayout(int Width, int Height)
{
    private const int BytesPerPixel = 4;

    /// <summary>
    /// Checked arithmetic throws OverflowException on huge sizes; width 1920 gives 7680 bytes per
    /// row, and 1920×1080 gives 8,294,400 bytes per frame.
    /// </summary>
    internal int RowBytes => checked(Width * BytesPerPixel);
    internal int FrameBytes => checked(RowBytes * Height);

    /// <summary>
    /// Copies one BGRA frame into a tightly packed destination buffer of exactly
    /// <see cref="FrameBytes"/>. Same dimensions copy straight through (honoring a
    /// source stride); different dimensions scale to fit (uniform), centered,
    /// over opaque black.
    /// </summary>
    /// <param name="source">BGRA pixels from the source surface.</param>
    /// <param name="sourcePitch">Source row stride in bytes.</param>
    /// <param name="sourceWidth">Source width in pixels.</param>
    /// <param name="sourceHeight">Source height.</param>
    /// <param name="destination">Tightly packed destination; length must be exactly <see cref="FrameBytes"/>.</param>
    internal void CopyFrom(
        ReadOnlySpan<byte> source,
        int sourcePitch,
        int sourceWidth,
        int sourceHeight,
        Span<byte> destination)
    {
        if (destination.Length != FrameBytes)
            throw new ArgumentException("The destination must hold exactly one BGRA frame.", nameof(destination));

        // Same dimensions can still carry row padding; copy just our rows. ALSO
        // matching pitches means the whole surface is ours: one bulk copy instead
        // of a per-row loop.
        if (sourceWidth == Width && sourceHeight == Height)
        {
            // Matching pitch means the rows are contiguous, so one copy covers the frame.
            if (sourcePitch == RowBytes)
            {
                source.Slice(0, FrameBytes).CopyTo(destination);
                return;
            }
            // Row-by-row copy drops the padding; a pitch of 7744 at width 1920 skips 64 bytes per
            // row.
            for (var row = 0; row < Height; row++)
                source.Slice(row * sourcePitch, RowBytes).CopyTo(destination.Slice(row * RowBytes, RowBytes));
            return;
        }

        // Scale to fit, preserving aspect: integer-pixel fit in each axis, centered.
        // Never upscale (a small source shows 1:1 in the middle).
        var scale = Math.Min(1.0, Math.Min((double)Width / sourceWidth, (double)Height / sourceHeight));
        // Example: a 1280×720 target with a 1920×1200 source gives scale 0.6, fit 1152×720, left
        // 64, top 0. Clamping keeps each side between 1 and the target size.
        var fitWidth = Math.Clamp((int)Math.Round(sourceWidth * scale), 1, Width);
        var fitHeight = Math.Clamp((int)Math.Round(sourceHeight * scale), 1, Height);
        var left = (Width - fitWidth) / 2;
        var top = (Height - fitHeight) / 2;

        var pixels = MemoryMarshal.Cast<byte, uint>(destination);
        // When the fit covers the whole frame, every pixel is overwritten, so the fill is skipped.
        if (fitWidth != Width || fitHeight != Height)
            pixels.Fill(0xFF000000u); // opaque black letterbox/pillarbox

        // Per destination row, resolve the source row once and copy/scale whole
        // row spans — no per-pixel span construction and no division outside the
        // index math.
        for (var dy = 0; dy < fitHeight; dy++)
        {
            // Nearest-neighbour row pick, using long to avoid overflow; with 1200 source rows into
            // 720, dy 360 reads row 600.
            var sy = (int)((long)dy * sourceHeight / fitHeight);
            var sourceRow = MemoryMarshal.Cast<byte, uint>(source.Slice(sy * sourcePitch, sourceWidth * BytesPerPixel));
            var destinationRow = pixels.Slice((dy + top) * Width + left, fitWidth);

            for (var dx = 0; dx < fitWidth; dx++)
                destinationRow[dx] = sourceRow[(int)((long)dx * sourceWidth / fitWidth)];
        }
    }
}
