using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Resources;
using SkiaSharp;

namespace MidnightLauncher.Ui
{
    /// <summary>
    /// Reads images out of the system clipboard.
    ///
    /// Two representations are tried:
    ///
    /// * <b>a dropped file</b> -- what you get when someone copies an image <i>file</i>
    ///   (<c>CF_HDROP</c>); the file already exists, it only needs its path.
    /// * <b>a real bitmap</b> -- what a screenshot is. It has no path and must be
    ///   written out as PNG before anything downstream can read it.
    /// </summary>
    public static class PastePicture
    {
        // CF_DIB = 8, CF_UNICODETEXT = 13, CF_HDROP = 15
        private const uint CF_DIB = 8;
        private const uint CF_HDROP = 15;
        private const uint CF_DIBV5 = 17;
        private const long MaxBytes = 32 * 1024 * 1024;

        [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint hWndOwner);
        [DllImport("user32.dll")] private static extern bool CloseClipboard();
        [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormatW(string format);
        [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint handle);
        [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint handle);
        [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint handle);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint DragQueryFileW(nint hDrop, uint iFile, StringBuilder? buffer, uint size);

        /// <summary>
        /// Asks the user to paste an image, or else to choose a file.
        ///
        /// Returns the path of the picture, or <c>null</c> if none was chosen.
        /// </summary>
        public static async Task<string?> ChooseAsync(TopLevel? top, string title, string kinds, string[] patterns)
        {
            var (choice, pasted) = await AskAsync(patterns);

            if (choice == StringTable.aCR() && pasted is not null)
            {
                // A copied file is returned by its own path. Only a bitmap with no path is written
                // out.
                return pasted.Path ?? Save(pasted);
            }
            // Declining, or having no window to host the picker, ends with no picture.
            if (choice == StringTable.Vg() || top is null)
            {
                return null;
            }

            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title          = title,
                FileTypeFilter = new[] { new FilePickerFileType(kinds) { Patterns = patterns } },
            });

            // The picker may return nothing, or a non-local item. Either case gives null.
            return files.FirstOrDefault()?.TryGetLocalPath();
        }

        /// <summary>
        /// Shows the image on the clipboard and asks what to do with it. Without an
        /// image, nothing is shown. What it reads is the same set <see cref="ChooseAsync"/> accepts.
        /// </summary>
        public static async Task<(string Choice, Pasted? Pasted)> AskAsync(string[] patterns)
        {
            // Patterns such as "*.png" become ".png", the form Path.GetExtension returns.
            var extensions = patterns.Select(p => p.TrimStart('*').ToLowerInvariant()).ToArray();
            var pasted     = Read(extensions);

            if (pasted is null)
            {
                return (StringTable.Ec(), null);
            }

            Control preview;
            try
            {
                // If Avalonia cannot decode the bytes, the catch below drops the picture even
                // though SkiaSharp accepted it.
                var bitmap = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(pasted.Bytes));
                var image  = new Image
                {
                    Source              = bitmap,
                    Stretch             = Stretch.Uniform,
                    MaxWidth            = 300,
                    MaxHeight           = 160,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };

                // Bitmaps up to 128 pixels wide are scaled without smoothing, so small images keep
                // hard pixel edges.
                RenderOptions.SetBitmapInterpolationMode(image, bitmap.PixelSize.Width <= 128 ? BitmapInterpolationMode.None : BitmapInterpolationMode.HighQuality);

                preview = Ui.Classes(new Border { Child = image, Padding = new Thickness(8), CornerRadius = MidnightLauncher.Design.Tokens.Radius(8) }, StringTable.BF());
            }
            catch (Exception)
            {
                // A picture that cannot be shown is treated as no picture at all.
                return (StringTable.Ec(), null);
            }

            var caption = Ui.Text(pasted.Describe, StringTable.E(), StringTable.F());
            caption.HorizontalAlignment = HorizontalAlignment.Center;

            var choice = await Overlay.Current.Show(StringTable.aCp(), Ui.Col(10,
                preview,
                caption,
                Ui.Paragraph(StringTable.aCQ(), StringTable.K(), StringTable.F())), new[]
            {
                (StringTable.rb(), StringTable.Ec(), StringTable.O()),
                (StringTable.aCq(), StringTable.aCR(), StringTable.bF()),
            });

            if (choice == StringTable.aCR())
            {
                return (StringTable.aCR(), pasted);
            }
            if (choice == StringTable.Ec())
            {
                return (StringTable.Ec(), null);
            }

            // Any answer other than the two buttons, such as a dismissed overlay, maps to the
            // third outcome.
            return (StringTable.Vg(), null);
        }

        /// <summary>
        /// Reads an image from the clipboard, or <c>null</c> if there isn't one the
        /// caller asked for.
        ///
        /// <paramref name="extensions"/> is the set the caller accepts; a dropped
        /// file with any other extension gives <c>null</c>.
        /// </summary>
        public static Pasted? Read(string[] extensions)
        {
            // The clipboard is only closed in the finally below, so an early return here must
            // happen before the try. Otherwise it would close a clipboard this code never opened.
            if (!OperatingSystem.IsWindows() || !OpenClipboard())
            {
                return null;
            }

            try
            {
                // 1 -- an actual image file. This is checked first: when an image
                // file is copied the clipboard holds BOTH the file and a bitmap of
                // it (so every application can use it), and taking the file means
                // the original filename and extension survive rather than being
                // reconstituted as ".png".
                if (IsClipboardFormatAvailable(CF_HDROP))
                {
                    var drop = GetClipboardData(CF_HDROP);
                    // Index 0xFFFFFFFF asks for the number of files, not a name. An empty drop
                    // falls through to the bitmap formats.
                    if (drop != nint.Zero && DragQueryFileW(drop, 0xFFFFFFFF, null, 0) > 0)
                    {
                        var name = new StringBuilder(1024);
                        // Only the first file is considered. A path longer than the 1024-character
                        // buffer comes back truncated and then fails the File.Exists check.
                        if (DragQueryFileW(drop, 0, name, (uint) name.Capacity) > 0)
                        {
                            var path = name.ToString();
                            var ext  = Path.GetExtension(path).ToLowerInvariant();

                            // The extension must match one derived from the caller's patterns, for
                            // example "*.PNG" becomes ".png".
                            if (extensions.Contains(ext) && File.Exists(path) && new FileInfo(path).Length <= MaxBytes)
                            {
                                return Decode(File.ReadAllBytes(path), path, ext);
                            }
                        }

                        // A dropped file that ISN'T a picture -- or is one too large to
                        // take -- is a deliberate answer, and file-first means one was
                        // given. Taking the bitmap copy instead would quietly reconstitute
                        // its ".png"-shaped sibling as the chosen file, which is a picture
                        // the user never picked.
                        return null;
                    }
                }

                // 2 -- raw bitmap data (screenshots, "copy image")
                if (extensions.Contains(StringTable.GV()))
                {
                    var name = RegisterClipboardFormatW(StringTable.Ma());
                    // A registered format gives a non-zero id. Its bytes are passed straight to
                    // Decode, which refuses them if SkiaSharp cannot recognise them.
                    if (name != 0 && IsClipboardFormatAvailable(name))
                    {
                        var block = Lock(GetClipboardData(name));
                        if (block is not null)
                        {
                            return Decode(block, null, StringTable.GV());
                        }
                    }

                    // DIBV5 is tried before DIB. If one cannot be read, the other is still tried.
                    foreach (var format in new[] { CF_DIBV5, CF_DIB })
                    {
                        if (!IsClipboardFormatAvailable(format))
                        {
                            continue;
                        }

                        var dib = Lock(GetClipboardData(format));
                        if (dib is null)
                        {
                            continue;
                        }

                        var bmp = Bitmap(dib);
                        if (bmp is not null)
                        {
                            return Decode(bmp, null, StringTable.GV());
                        }
                    }
                }

                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
            finally
            {
                CloseClipboard();
            }
        }

        /// <summary>
        /// Reads the picture's dimensions, or <c>null</c> if the bytes are no picture.
        /// </summary>
        private static Pasted? Decode(byte[] bytes, string? path, string extension)
        {
            // SKCodec reads only the header here. The bytes are kept as they are, not re-encoded.
            using var codec = SKCodec.Create(new MemoryStream(bytes));

            return codec is null ? null : new Pasted(bytes, path, extension, codec.Info.Width, codec.Info.Height);
        }

        /// <summary>
        /// Writes a clipboard bitmap out as a PNG and returns where it went.
        ///
        /// A screenshot has no file -- it lives only on the clipboard -- but the caller
        /// expects a path. So the bitmap is materialised here into a folder inside the
        /// launcher's own data, where older copies are cleaned up over time.
        /// </summary>
        private static string Save(Pasted pasted)
        {
            var folder = Path.Combine(App.Paths.Root, StringTable.MB());
            Directory.CreateDirectory(folder);

            // A fresh screenshot every time you pick a picture would otherwise add
            // one file per use, forever.
            const int Keep = 19;

            // Keep is 19 because the new file is written afterwards, which leaves the newest
            // twenty. Files are ordered by last write time, not by name.
            foreach (var old in new DirectoryInfo(folder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).Skip(Keep))
            {
                // A file that is still in use stays until a later save.
                try { old.Delete(); } catch (IOException) { /* still in use */ }
            }

            // The name carries a timestamp, so each save normally gives a new file instead of
            // overwriting.
            var output = Path.Combine(folder, $"{StringTable.Mb()}{DateTime.Now.ToString(StringTable.MC())}{pasted.Extension}");
            File.WriteAllBytes(output, pasted.Bytes);

            return output;
        }

        // ------------------------------------------------------------------

        /// <summary>The clipboard is opened/closed by whoever happens to be asking, so a
        /// brief collision with another process is normal and worth a few quiet retries.</summary>
        private static bool OpenClipboard()
        {
            // At worst this blocks the calling thread for about 5 × 20 ms = 100 ms before giving
            // up.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                if (OpenClipboard(nint.Zero))
                {
                    return true;
                }

                Thread.Sleep(20);
            }

            return false;
        }

        /// <returns>The block's bytes -- a copy, taken while the lock is held.</returns>
        private static byte[]? Lock(nint handle)
        {
            if (handle == nint.Zero)
            {
                return null;
            }

            // The size is read before the data is copied. Blocks over MaxBytes (32 MiB) or of zero
            // size are refused, and the lock is still released.
            var size = (long) GlobalSize(handle);
            var ptr  = GlobalLock(handle);

            if (ptr == nint.Zero || size <= 0 || size > MaxBytes)
            {
                if (ptr != nint.Zero)
                {
                    GlobalUnlock(handle);
                }

                return null;
            }

            try
            {
                // The bytes are copied out because the handle belongs to the clipboard and is only
                // valid while it stays open.
                var bytes = new byte[size];
                Marshal.Copy(ptr, bytes, 0, (int) size);
                return bytes;
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }

        /// <summary>
        /// CF_DIB is a BMP without its 14-byte file header.
        ///
        /// Its pixels are read by hand and encoded as PNG.
        /// </summary>
        private static byte[]? Bitmap(byte[] dib)
        {
            if (dib.Length < 40)
            {
                return null;
            }

            // These are the BITMAPINFOHEADER fields, read little-endian at their fixed offsets.
            // Only 24 and 32 bpp, uncompressed or bitfields, are handled.
            int header      = BitConverter.ToInt32(dib, 0);
            int width       = BitConverter.ToInt32(dib, 4);
            int height      = BitConverter.ToInt32(dib, 8);
            int bpp         = BitConverter.ToInt16(dib, 14);
            int compression = BitConverter.ToInt32(dib, 16);
            int used        = BitConverter.ToInt32(dib, 32);

            // The 16,384 limits keep width times height, and the SKBitmap allocation, bounded
            // before any pixel is touched.
            if (width <= 0 || height == 0 || width > 16_384 || Math.Abs(height) > 16_384 ||
                (bpp != 24 && bpp != 32) || (compression != 0 && compression != 3))
            {
                return null;
            }

            // A positive height means the rows are stored bottom-up.
            var bottomUp = height > 0;
            // From here on, height is the row count. The sign has already been kept in bottomUp.
            height = Math.Abs(height);

            // BI_BITFIELDS (3) after a plain 40-byte header is followed by three masks;
            // the larger headers carry them inside. The colour table comes next.
            var offset = header + (compression == 3 && header == 40 ? 12 : 0) + used * 4;
            // Rows are padded to a multiple of four bytes. At 24 bpp a 5-pixel row holds 15 bytes
            // and is stored in 16; at 32 bpp the width times 4 is already aligned.
            var stride = ((width * (bpp / 8)) + 3) & ~3;

            // The sum is taken as long so that a large stride times height cannot overflow int and
            // slip past the bounds check.
            if (offset + (long) stride * height > dib.Length)
            {
                return null;
            }

            // The older convention of writing zero alpha means "opaque". A 32-bit bitmap
            // is taken as real transparency only when at least one pixel actually has
            // non-zero alpha -- otherwise every legacy opaque 32bpp picture would
            // silently come through shown entirely see-through.
            var hasAlpha = false;
            if (bpp == 32)
            {
                // The scan stops at the first non-zero alpha byte, so an image with real
                // transparency is rarely scanned in full.
                for (int y = 0; y < height && !hasAlpha; y++)
                    for (int x = 0; x < width; x++)
                        if (dib[offset + y * stride + x * 4 + 3] != 0) { hasAlpha = true; break; }
            }

            using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));

            for (int row = 0; row < height; row++)
            {
                // Output row 0 is the top of the picture. For bottom-up data, that row is the last
                // one stored.
                var source = offset + (bottomUp ? height - 1 - row : row) * stride;

                for (int column = 0; column < width; column++)
                {
                    var p = source + column * (bpp / 8);
                    // When no pixel had alpha, every pixel is forced opaque rather than taken as
                    // zero.
                    var a = (byte) (bpp == 32 && hasAlpha ? dib[p + 3] : 255);

                    // DIB pixels are stored B, G, R, (A), so byte p+2 is red.
                    bitmap.SetPixel(column, row, new SKColor(dib[p + 2], dib[p + 1], dib[p], a));
                }
            }

            using var image = SKImage.FromBitmap(bitmap);
            using var data  = image.Encode(SKEncodedImageFormat.Png, 100);

            return data.ToArray();
        }

        /// <summary>
        /// An image found in the clipboard, in every form the rest of the launcher
        /// could want: the bytes (to preview), where it came from (so an
        /// existing file is used rather than a copy of it) and the dimensions.
        /// </summary>
        public sealed record Pasted(byte[] Bytes, string? Path, string Extension, int Width, int Height)
        {
            public string Describe => Path is null
                ? $"{StringTable.aCm()}{Width}{StringTable.f()}{Height}"
                : $"{System.IO.Path.GetFileName(Path)}{StringTable.CT()}{Width}{StringTable.f()}{Height}";
        }
    }
}
