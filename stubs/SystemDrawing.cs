/*
 * Stand-in for the GDI+ part of System.Drawing (Bitmap, Graphics.CopyFromScreen, DrawImage, PNG
 * save) that the monitor preview uses; .NET supports GDI+ on Windows only. A Bitmap is a BGRA
 * buffer, CopyFromScreen reads the X screen through the screen-capture stand-in, DrawImage scales
 * by sampling the nearest pixel, and Save writes PNG through Avalonia.
 */
using BraroLix;

namespace System.Drawing.Text { internal interface IGdiStandIn; }
namespace System.Drawing.Drawing2D
{
    public enum InterpolationMode { Default, HighQualityBicubic = 7 }
    public enum PixelOffsetMode { Default, HighQuality = 2 }
    public enum SmoothingMode { Default, HighQuality = 2 }
}
namespace System.Drawing.Imaging
{
    public enum PixelFormat { Format32bppArgb = 2498570 }

    public sealed class ImageFormat
    {
        public static ImageFormat Png { get; } = new();
    }
}

namespace System.Drawing
{
    public enum CopyPixelOperation { SourceCopy = 0x00CC0020 }

    public sealed class Bitmap(int width, int height, Imaging.PixelFormat format) : IDisposable
    {
        public int Width { get; } = width;
        public int Height { get; } = height;
        internal byte[] Pixels { get; } = new byte[width * height * 4];

        /// <summary>Writes the pixels as an 8-bit RGBA PNG.</summary>
        public void Save(Stream stream, Imaging.ImageFormat format)
        {
            // The format argument is ignored and PNG is always written, unlike GDI+, which encodes
            // in whichever image format is passed.
            var raw = new MemoryStream();
            using (var zlib = new IO.Compression.ZLibStream(raw, IO.Compression.CompressionLevel.Fastest, true))
                for (var row = 0; row < Height; row++)
                {
                    zlib.WriteByte(0);
                    var line = Pixels.AsSpan(row * Width * 4, Width * 4).ToArray();
                    for (var i = 0; i < line.Length; i += 4) (line[i], line[i + 2]) = (line[i + 2], line[i]);
                    zlib.Write(line);
                }
            stream.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            var header = new byte[13];
            Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, Width);
            Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
            (header[8], header[9]) = (8, 6);
            Chunk(stream, "IHDR", header);
            Chunk(stream, "IDAT", raw.ToArray());
            Chunk(stream, "IEND", []);
        }

        private static void Chunk(Stream stream, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, body);
            data.CopyTo(body, 4);
            var length = new byte[4];
            Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            stream.Write(length);
            stream.Write(body);
            var crc = ~0u;
            foreach (var b in body) crc = (crc >> 8) ^ Crc((int)((crc ^ b) & 0xFF));
            Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, ~crc);
            stream.Write(length);
        }

        private static uint Crc(int n)
        {
            var c = (uint)n;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }

        public void Dispose() { }
    }

    public sealed class Graphics : IDisposable
    {
        private readonly Bitmap _target;
        private Graphics(Bitmap target) => _target = target;

        public Drawing2D.InterpolationMode InterpolationMode { get; set; }
        public Drawing2D.PixelOffsetMode PixelOffsetMode { get; set; }
        public Drawing2D.SmoothingMode SmoothingMode { get; set; }

        public static Graphics FromImage(Bitmap image) => new(image);

        /// <summary>Copies the screen area at (x, y) of the first X screen into the bitmap at (dx, dy).</summary>
        public void CopyFromScreen(int x, int y, int dx, int dy, Size size, CopyPixelOperation operation)
        {
            // The operation argument is ignored and only the first X screen is read, whereas GDI+
            // copies from the whole virtual screen and applies the raster operation.
            using var screen = new WgcMonitorCapture(1);
            var layout = new BgraFrameLayout(screen.Width, screen.Height);
            var frame = new byte[layout.FrameBytes];
            screen.CopyLatestFrame(layout, frame);
            for (var row = 0; row < size.Height; row++)
            for (var col = 0; col < size.Width; col++)
            {
                int sx = x + col, sy = y + row, tx = dx + col, ty = dy + row;
                if (sx < 0 || sy < 0 || sx >= screen.Width || sy >= screen.Height || tx >= _target.Width || ty >= _target.Height) continue;
                frame.AsSpan((sy * screen.Width + sx) * 4, 4).CopyTo(_target.Pixels.AsSpan((ty * _target.Width + tx) * 4));
                _target.Pixels[(ty * _target.Width + tx) * 4 + 3] = 255;
            }
        }

        public void Clear(Color colour)
        {
            for (var i = 0; i < _target.Pixels.Length; i += 4)
                (_target.Pixels[i], _target.Pixels[i + 1], _target.Pixels[i + 2], _target.Pixels[i + 3]) = (colour.B, colour.G, colour.R, colour.A);
        }

        /// <summary>Scales the image into the rectangle, taking the nearest source pixel.</summary>
        public void DrawImage(Bitmap image, Rectangle into)
        {
            for (var row = 0; row < into.Height; row++)
            for (var col = 0; col < into.Width; col++)
            {
                int tx = into.X + col, ty = into.Y + row;
                if (tx < 0 || ty < 0 || tx >= _target.Width || ty >= _target.Height) continue;
                // Nearest-pixel sampling is used whatever InterpolationMode says, while GDI+
                // honours the mode, such as HighQualityBicubic.
                int sx = col * image.Width / into.Width, sy = row * image.Height / into.Height;
                image.Pixels.AsSpan((sy * image.Width + sx) * 4, 4).CopyTo(_target.Pixels.AsSpan((ty * _target.Width + tx) * 4));
            }
        }

        public void Dispose() { }
    }
}
