/*
 * Imitates Android's Bitmap and BitmapFactory over SkiaSharp: each Bitmap wraps an SKBitmap, and
 * pixel ints are copied through a pinned array that Skia reads as Bgra8888.
 */
using System;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>Android's Bitmap over a premultiplied 32-bit SKBitmap; pixel ints are unpremultiplied ARGB.</summary>
    public sealed class Bitmap : IDisposable
    {
        public enum Config
        {
            Argb8888,
        }

        public enum CompressFormat
        {
            Jpeg,
            Png,
            Webp,
        }

        internal SKBitmap Native { get; }

        internal Bitmap(SKBitmap native)
        {
            Native = native;
        }

        public int Width => Native.Width;
        public int Height => Native.Height;

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
            bitmap.Erase(SKColors.Transparent);
            return new Bitmap(bitmap);
        }

        public static Bitmap CreateBitmap(int[] colors, int width, int height, Config config)
        {
            Bitmap bitmap = CreateBitmap(width, height, config);
            bitmap.SetPixels(colors, 0, width, 0, 0, width, height);
            return bitmap;
        }

        /// <summary>
        /// The (x, y, width, height) part of source drawn through m into a new bitmap just big enough for it,
        /// or source itself when that is the whole of it and m is null or the identity.
        /// </summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            // This stub checks no bounds, while Android throws IllegalArgumentException when x +
            // width or y + height goes past the source.
            SKMatrix matrix = m == null ? SKMatrix.Identity : m.ToSKMatrix();
            // Android returns source here only when it is immutable; this stub tracks no
            // mutability, so even a bitmap made by CreateBitmap comes back as the same object.
            if (x == 0 && y == 0 && width == source.Width && height == source.Height && matrix.IsIdentity)
                return source;

            SKRect bounds = matrix.MapRect(new SKRect(0, 0, width, height));
            SKRectI dst = SKRectI.Round(bounds);
            Bitmap result = CreateBitmap(Math.Max(1, dst.Width), Math.Max(1, dst.Height), Config.Argb8888);
            using (var canvas = new SKCanvas(result.Native))
            using (var paint = new SKPaint())
            {
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.Concat(matrix);
                var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None);
                canvas.DrawBitmap(source.Native, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height), sampling, paint);
            }
            return result;
        }

        public void EraseColor(int color)
        {
            Native.Erase(new SKColor((uint)color));
        }

        public int GetPixel(int x, int y)
        {
            return (int)(uint)Native.GetPixel(x, y);
        }

        /// <summary>Copies the ARGB ints pixels[offset + row * stride + col] into the (x, y, width, height) area.</summary>
        public void SetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            var srcInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                IntPtr start = handle.AddrOfPinnedObject() + offset * 4;
                using (var src = new SKPixmap(srcInfo, start, stride * 4))
                using (var dst = Native.PeekPixels())
                using (var area = dst.ExtractSubset(new SKRectI(x, y, x + width, y + height)))
                {
                    // ARGB ints in little-endian memory are B, G, R, A bytes.
                    src.ReadPixels(area);
                }
            }
            finally
            {
                handle.Free();
            }
            Native.NotifyPixelsChanged();
        }

        public bool Compress(CompressFormat format, int quality, System.IO.Stream stream)
        {
            SKEncodedImageFormat f = format == CompressFormat.Png ? SKEncodedImageFormat.Png
                : format == CompressFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Webp;
            // quality reaches Skia unchecked, while Android throws IllegalArgumentException when
            // it is outside 0 to 100.
            return Native.Encode(stream, f, quality);
        }

        public void Dispose()
        {
            Native?.Dispose();
        }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
        {
            using (System.IO.Stream stream = res.OpenRawResource(id))
                return DecodeStream(stream);
        }

        public static Bitmap DecodeFile(string pathName)
        {
            if (!System.IO.File.Exists(pathName))
                return null;
            using (System.IO.Stream stream = System.IO.File.OpenRead(pathName))
                return DecodeStream(stream);
        }

        /// <summary>The decoded image, or null when the stream holds none (as on Android).</summary>
        public static Bitmap DecodeStream(System.IO.Stream stream)
        {
            if (stream == null)
                return null;
            using (SKCodec codec = SKCodec.Create(stream))
            {
                if (codec == null)
                    return null;
                var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
                SKBitmap decoded = SKBitmap.Decode(codec, info);
                return decoded == null ? null : new Bitmap(decoded);
            }
        }
    }
}
