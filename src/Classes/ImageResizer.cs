/*
 * Scales a bitmap to a requested size in 32bppPArgb with high-quality bicubic sampling. When the
 * sharpen_upscaled_icons setting is on and the image grew in width or height, it runs the result
 * through a 3×3 sharpening filter. Resize disposes its intermediate bitmap when sharpening
 * replaces it, so the caller receives exactly one new bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace IV_Play.Classes
{
    public static class ImageResizer
    {
        public static Bitmap Resize(Bitmap? sourceBitmap, int newWidth, int newHeight)
        {
            // The caller keeps ownership of sourceBitmap, and each non-null result is a new bitmap
            // the caller must dispose.
            if (sourceBitmap is null) return null;

            var destImage = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppPArgb);
            // Carries the source DPI over so the result keeps the same physical size metadata.
            // Mono's copy of an image reports 0 DPI, which SetResolution refuses; the default stays then.
            if (sourceBitmap.HorizontalResolution > 0 && sourceBitmap.VerticalResolution > 0)
                destImage.SetResolution(sourceBitmap.HorizontalResolution, sourceBitmap.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                graphics.CompositingQuality = CompositingQuality.HighQuality;     // Better color blending during resize.
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; // Smoother interpolation for downscale.
                graphics.SmoothingMode = SmoothingMode.None;                       // No anti-aliasing on edges.
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;            // Half-pixel offset for accurate sampling.
                // The source is stretched to fill the whole target rectangle, so its aspect ratio
                // survives only if the caller passes matching dimensions.
                graphics.DrawImage(sourceBitmap, new Rectangle(0, 0, newWidth, newHeight));
            }

            if (SettingsManager.sharpen_upscaled_icons == true) // Use for "pixel art" style images
            {
                // A 32×32 icon resized to 64×64 is sharpened, but 64×64 to 32×32 is not. Growth
                // along either axis alone is enough.
                if (sourceBitmap.Width < newWidth || sourceBitmap.Height < newHeight)
                {
                    Bitmap sharpen = Sharpen(destImage);
                    destImage.Dispose();
                    return sharpen;
                }
            }

            return destImage;
        }

        private static unsafe Bitmap Sharpen(Bitmap image)
        {
            // Created with the constructor's default pixel format. LockBits below reads and writes
            // both bitmaps as 32bppPArgb, and GDI+ converts where the formats differ.
            Bitmap sharpenedImage = new Bitmap(image.Width, image.Height);

            // The weights sum to 1, so flat areas keep their value: a pixel of 100 with four
            // neighbours of 100 gives 500 − 400 = 100. A 200 among 100s gives 1000 − 400 = 600,
            // which is clamped to 255.
            int[,] kernel = {
            { 0, -1,  0},
            {-1,  5, -1},
            { 0, -1,  0}
            };

            int kernelSize = 3;
            int offset = kernelSize / 2;

            var rect = new Rectangle(0, 0, image.Width, image.Height);
            PixelFormat format = PixelFormat.Format32bppPArgb;

            BitmapData sourceData = image.LockBits(rect, ImageLockMode.ReadOnly, format);
            BitmapData destData = sharpenedImage.LockBits(rect, ImageLockMode.WriteOnly, format);

            // Both bitmaps are locked at 32 bits per pixel with the same width, so the source
            // stride also addresses the destination.
            int stride = sourceData.Stride;
            byte* pSrc = (byte*)sourceData.Scan0;
            byte* pDst = (byte*)destData.Scan0;

            // The loops skip a one-pixel border so every kernel tap stays inside the image. That
            // border is never written, and an image under 3 pixels in either dimension gets no
            // filtered pixels.
            for (int y = offset; y < image.Height - offset; y++)
            {
                for (int x = offset; x < image.Width - offset; x++)
                {
                    double r = 0, g = 0, b = 0;

                    for (int ky = 0; ky < kernelSize; ky++)
                    {
                        for (int kx = 0; kx < kernelSize; kx++)
                        {
                            int px = x + (kx - offset);
                            int py = y + (ky - offset);

                            // Byte offsets 0, 1 and 2 are blue, green and red in the GDI+ 32-bit
                            // layout. Alpha at offset 3 is not sampled.
                            byte* srcPixel = pSrc + py * stride + px * 4;

                            int weight = kernel[ky, kx];
                            b += srcPixel[0] * weight; // Blue
                            g += srcPixel[1] * weight; // Green
                            r += srcPixel[2] * weight; // Red
                        }
                    }

                    b = b > 255 ? 255 : (b < 0 ? 0 : b);
                    g = g > 255 ? 255 : (g < 0 ? 0 : g);
                    r = r > 255 ? 255 : (r < 0 ? 0 : r);

                    byte* dstPixel = pDst + y * stride + x * 4;
                    dstPixel[0] = (byte)b;
                    dstPixel[1] = (byte)g;
                    dstPixel[2] = (byte)r;
                    dstPixel[3] = 255; // Force opaque.
                }
            }

            // The destination bits are written back into sharpenedImage when it is unlocked.
            image.UnlockBits(sourceData);
            sharpenedImage.UnlockBits(destData);

            return sharpenedImage;
        }
    }
}
