// Stands in for Android (Mono.Android): Bitmap and BitmapFactory (through SkiaSharp) and
// MediaMetadataRetriever (the embedded picture, through TagLibSharp); it is not the real one.
using System;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace Android.Graphics
{
    public class Bitmap
    {
        public enum CompressFormat { Jpeg, Png }

        readonly SKBitmap pixels;

        internal Bitmap(SKBitmap pixels) { this.pixels = pixels; }

        public int Width => pixels.Width;
        public int Height => pixels.Height;

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
            new Bitmap(src.pixels.Resize(src.pixels.Info.WithSize(dstWidth, dstHeight), filter ? SKFilterQuality.Medium : SKFilterQuality.None));

        public bool Compress(CompressFormat format, int quality, Stream stream) =>
            pixels.Encode(stream, format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality);
    }

    public static class BitmapFactory
    {
        /// <summary>The decoded image, or null when the bytes are no image.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var pixels = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
            return pixels == null ? null : new Bitmap(pixels);
        }

        public static Bitmap DecodeStream(Stream stream)
        {
            var pixels = SKBitmap.Decode(stream);
            return pixels == null ? null : new Bitmap(pixels);
        }

        public static Bitmap DecodeFile(string pathName)
        {
            var pixels = File.Exists(pathName) ? SKBitmap.Decode(pathName) : null;
            return pixels == null ? null : new Bitmap(pixels);
        }
    }
}

namespace Android.Media
{
    public class MediaMetadataRetriever
    {
        string path;

        public void SetDataSource(string path)
        {
            if (!File.Exists(path))
                throw new ArgumentException("No such file: " + path);
            this.path = path;
        }

        /// <summary>The first picture in the file's tags, or null.</summary>
        public byte[] GetEmbeddedPicture()
        {
            using (var file = TagLib.File.Create(path))
                return file.Tag.Pictures.FirstOrDefault()?.Data.Data;
        }

        /// <summary>Lets go of the file; the retriever can't be used afterwards.</summary>
        public void Release() => path = null;
    }
}
