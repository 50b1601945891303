/*
 * Turns an image path or stream into a GDI+ Bitmap that no longer depends on the file or stream it
 * came from, and turns GDI+ bitmaps into Direct2D bitmaps. The path overload reads the file from
 * disk when it exists. Otherwise it splits the path into an art type and an asset name, asks
 * ArchiveProvider for a stream and hands that stream to the stream overload. Both loaders copy the
 * bytes into memory, decode them, and copy the decoded image into a fresh Bitmap. Failures inside
 * their try blocks are logged and become null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Vortice.Direct2D1;
using Vortice.DXGI;



namespace IV_Play.Classes
{
    public static class ImageLoader
    {
        /// <summary>
        /// Returns null for a null or empty path, for an empty or undecodable file, and when
        /// neither the disk nor ArchiveProvider yields the image.
        /// </summary>
        public static Image LoadImageUnlocked(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }

            if (File.Exists(filePath))
            {
                MemoryStream memoryStream = null;
                try
                {
                    // FileShare.Read lets other readers open the file at the same time. The whole
                    // file goes into memory, so the handle closes as soon as this block ends.
                    using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        memoryStream = new MemoryStream();
                        fileStream.CopyTo(memoryStream);

                        if (memoryStream.Length == 0)
                        {
                            Logger.WriteToLog($"[ImageLoader]   - CRITICAL: MemoryStream is empty. Aborting load for {filePath}.");
                            memoryStream.Dispose();
                            return null;
                        }

                        // CopyTo leaves the position at the end, and decoding must start from byte
                        // 0.
                        memoryStream.Position = 0;

                        using (var tempImage = Image.FromStream(memoryStream))
                        {
                            // From here on the finally block no longer disposes memoryStream, and
                            // a failure logs the length as -1. An exception thrown by
                            // Image.FromStream itself still logs the real byte count.
                            memoryStream = null;
                            // GDI+ needs an image's source stream for the image's whole life.
                            // Copying into a new Bitmap gives pixels that no longer refer to the
                            // stream, so the result stays usable after tempImage is disposed.
                            var transparentBitmap = new Bitmap(tempImage);
                            _ = transparentBitmap.Width;
                            return transparentBitmap;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog($"[ImageLoader] CRITICAL FAILURE for '{filePath}': {ex.Message}. Stream length was {memoryStream?.Length ?? -1} bytes.");
                    return null;
                }
                finally
                {
                    memoryStream?.Dispose();
                }
            }

            // --- FILESYSTEM MISS: Check the provider ---
            try
            {
                string artType = null;
                string assetName = null;

                // Detect archives embedded in the path.
                int sevenZipIndex = filePath.IndexOf(".7z" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                int zipIndex = filePath.IndexOf(".zip" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

                int archiveIndex = -1;
                string archiveExtension = null;

                // .7z wins whenever both extensions occur, even if the .zip match comes earlier in
                // the path.
                if (sevenZipIndex != -1)
                {
                    archiveIndex = sevenZipIndex;
                    archiveExtension = ".7z";
                }
                else if (zipIndex != -1)
                {
                    archiveIndex = zipIndex;
                    archiveExtension = ".zip";
                }

                // For 'roms\snap.zip\pac.png' the match is at index 9. The archive part is then
                // 'roms\snap.zip' (9 + 4 characters), the asset name is 'pac.png' (skipping the
                // separator) and the art type is 'snap'.
                if (archiveIndex != -1)
                {
                    // The path contains an archive, parse it correctly.
                    string archivePathPart = filePath.Substring(0, archiveIndex + archiveExtension.Length);
                    assetName = filePath.Substring(archiveIndex + archiveExtension.Length + 1);
                    artType = Path.GetFileNameWithoutExtension(archivePathPart);
                }
                else
                {
                    // The path is a regular filesystem path, parse it by its folder names.
                    string trimmedPath = filePath; // filePath stays whole for the log lines

                    // Strip a leading relative-path prefix.
                    if (trimmedPath.StartsWith("." + Path.DirectorySeparatorChar))
                    {
                        trimmedPath = trimmedPath.Substring(2);
                    }

                    // Both separator kinds split the path. Empty entries from doubled separators
                    // are dropped.
                    string[] segments = trimmedPath.Split(
                        new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                        StringSplitOptions.RemoveEmptyEntries);

                    // Known art-type folder names, matched case-insensitively.
                    string[] knownArtTypes = { "snap", "flyers", "cabinets", "cpanel", "marquees", "pcb", "titles", "icons" };

                    // The last matching segment wins, so 'art\icons\snap\x.png' gives art type
                    // 'snap'. The match keeps the segment's own casing.
                    string knownPart = segments.LastOrDefault(p => knownArtTypes.Contains(p, StringComparer.OrdinalIgnoreCase));

                    if (knownPart != null)
                    {
                        // Found a known art type, so it's the 'artType'
                        artType = knownPart;
                        int artTypeIndex = Array.LastIndexOf(segments, knownPart);
                        // Every segment after the art-type folder is rejoined with the platform
                        // separator. If that folder is the last segment, the asset name is empty.
                        assetName = string.Join(Path.DirectorySeparatorChar.ToString(), segments.Skip(artTypeIndex + 1));
                    }
                    else
                    {
                        // As a last resort, the first folder is the art type
                        if (segments.Length < 2)
                        {
                            Logger.WriteToLog($"[ImageLoader] Filesystem miss. Could not parse archive path: {filePath}");
                            return null;
                        }
                        artType = segments[0];
                        assetName = string.Join(Path.DirectorySeparatorChar.ToString(), segments.Skip(1));
                    }
                }

                Logger.WriteToLog($"[ImageLoader] Filesystem miss. Checking ArchiveProvider for: artType='{artType}', assetName='{assetName}'");

                // The stream is disposed when this block ends, which is after the stream overload
                // has copied its contents into its own buffer.
                using (var stream = ArchiveProvider.Instance.GetStream(artType, assetName))
                {
                    if (stream != null)
                    {
                        return ImageLoader.LoadImageUnlocked(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"[ImageLoader] Failed to load '{filePath}' from archive: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Copies from the stream's current position. Length is read before the try, so a stream
        /// that cannot report its length throws to the caller instead of returning null.
        /// </summary>
        public static Image LoadImageUnlocked(Stream stream)
        {
            if (stream == null || stream.Length == 0) return null;

            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream); // We just need to copy it to get a seekable stream

                    if (memoryStream.Length == 0)
                    {
                        Logger.WriteToLog($"[ImageLoader] CRITICAL FAILURE for stream: Copied stream has 0 length.");
                        return null;
                    }

                    memoryStream.Position = 0;
                    using (var tempImage = Image.FromStream(memoryStream))
                    {
                        // As in the path overload, the pixel copy lets memoryStream be disposed
                        // when its using block closes.
                        var transparentBitmap = new Bitmap(tempImage);
                        _ = transparentBitmap.Width;
                        Logger.WriteToLog($"[ImageLoader] Success. Loaded image from stream.");
                        return transparentBitmap;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"[ImageLoader] CRITICAL FAILURE for stream: {ex.Message}.");
                return null;
            }
        }

        /// <summary>
        /// Returns null for a null target or source. A source already in 32bppPArgb is uploaded
        /// straight from its locked bits. Any other format is first redrawn into a temporary
        /// 32bppPArgb bitmap, and only that path catches and logs exceptions.
        /// </summary>
        public static ID2D1Bitmap? GdiToD2dBitmap(ID2D1RenderTarget renderTarget, Bitmap? source)
        {
            if (source is null || renderTarget is null) return null;
            var rect = new Rectangle(0, 0, source.Width, source.Height);
            // B8G8R8A8 with premultiplied alpha matches the GDI+ 32bppPArgb memory layout (blue,
            // green, red, alpha bytes), so the bits need no reordering.
            var props = new BitmapProperties(new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied));
            var sizeI = new Vortice.Mathematics.SizeI(source.Width, source.Height);

            if (source.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppPArgb)
            {
                System.Drawing.Imaging.BitmapData? data = null;
                try
                {
                    data = source.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, source.PixelFormat);
                    // Direct2D copies the pixels during CreateBitmap, which is why the bits can be
                    // unlocked right afterwards.
                    return renderTarget.CreateBitmap(sizeI, data.Scan0, (uint)data.Stride, props);
                }
                finally
                {
                    if (data != null)
                        source.UnlockBits(data);
                }
            }
            else
            {
                try
                {
                    using (var converted = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
                    {
                        using (var g = Graphics.FromImage(converted))
                        {
                            // Drawing onto the PArgb bitmap makes GDI+ do the format conversion
                            // and the premultiplication.
                            g.DrawImage(source, 0, 0, source.Width, source.Height);
                        }

                        var data = converted.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

                        try
                        {
                            return renderTarget.CreateBitmap(
                                sizeI,
                                data.Scan0,
                                (uint)data.Stride,
                                props);
                        }
                        finally
                        {
                            // Unlocking happens before the using block disposes converted, and the
                            // Direct2D bitmap already holds its own copy.
                            converted.UnlockBits(data);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog($"GdiToD2dBitmap: Failed to convert image. Source might be disposed or invalid. Error: {ex.Message}");
                    return null;
                }
            }
        }


        /// <summary>
        /// Does the same upload as GdiToD2dBitmap but stamps the device context's DPI on the
        /// bitmap. Direct2D sizes a bitmap in DIPs as pixels × 96 / DPI, so at 144 DPI a
        /// 96-pixel-wide image is 64 DIPs. It then draws one bitmap pixel per device pixel instead
        /// of being scaled up.
        /// </summary>
        public static ID2D1Bitmap? GdiToD2dBitmapWithMatchingDpi(ID2D1DeviceContext renderTarget, Bitmap? source)
        {
            if (source is null || renderTarget is null) return null;
            Bitmap? bitmapToProcess = source;
            System.Drawing.Imaging.BitmapData? locked = null;
            // Computed before the try so the outer finally knows whether bitmapToProcess is a
            // temporary it must dispose. The caller's source is never disposed here.
            bool createdTempBitmap = source.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppPArgb;

            try
            {
                if (createdTempBitmap)
                {
                    bitmapToProcess = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    using (var g = Graphics.FromImage(bitmapToProcess))
                    {
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(source, 0, 0, source.Width, source.Height);
                    }
                }

                var rect = new Rectangle(0, 0, bitmapToProcess.Width, bitmapToProcess.Height);
                // The DPI comes from the device context that will draw the bitmap, so the bitmap
                // matches that target.
                renderTarget.GetDpi(out float dpiX, out float dpiY);
                var props = new BitmapProperties(new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), dpiX, dpiY);
                var sizeI = new Vortice.Mathematics.SizeI(bitmapToProcess.Width, bitmapToProcess.Height);

                locked = bitmapToProcess.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

                try
                {
                    return renderTarget.CreateBitmap(
                        sizeI,
                        locked.Scan0,
                        (uint)locked.Stride,
                        props);
                }
                finally
                {
                    if (locked != null)
                        bitmapToProcess.UnlockBits(locked);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"GdiToD2dBitmapWithMatchingDpi: Failed to convert image. Source might be disposed or invalid. Error: {ex.Message}");
                return null;
            }
            finally
            {
                // Runs after the inner finally has unlocked the bits, and on both the success and
                // the failure path.
                if (createdTempBitmap && bitmapToProcess != null)
                    bitmapToProcess.Dispose();
            }
        }
    }
}
