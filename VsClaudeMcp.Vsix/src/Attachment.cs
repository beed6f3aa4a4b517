using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// One thing queued with the next prompt — an image or a file, shown as a chip under
    /// the composer with a remove button.
    ///
    /// An image is carried inline as base64 rather than only as a path, so it stays
    /// self-contained even if the file is moved or deleted between queueing it and
    /// sending the turn. Other files are referenced by path.
    /// </summary>
    internal sealed class Attachment
    {
        /// <summary>
        /// Longest edge an image is sent at. Anything larger is scaled down before it is
        /// encoded, which keeps a pasted screenshot small.
        /// </summary>
        private const int MaxImageEdge = 1568;

        public string DisplayName { get; private set; }

        /// <summary>"image/png" and friends, or null for a file that is referenced by path.</summary>
        public string MediaType { get; private set; }

        /// <summary>Populated only for an image — what gets sent to the model.</summary>
        public string Base64 { get; private set; }

        public string FilePath { get; private set; }

        public bool IsImage => Base64 != null;

        public int ApproximateBytes { get; private set; }

        public static Attachment FromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                // Only the listed image extensions are decoded; everything else is referenced by
                // full path with its size capped to int range.
                if (MediaTypeFor(path) == null)
                {
                    return new Attachment
                    {
                        DisplayName = Path.GetFileName(path),
                        FilePath = Path.GetFullPath(path),
                        ApproximateBytes = (int)Math.Min(int.MaxValue, new FileInfo(path).Length),
                    };
                }

                var decoder = new BitmapImage();
                decoder.BeginInit();
                // OnLoad reads the whole file during EndInit so the file is not held open
                // afterwards.
                decoder.CacheOption = BitmapCacheOption.OnLoad;
                decoder.UriSource = new Uri(Path.GetFullPath(path));
                decoder.EndInit();
                // Freezing makes the bitmap usable from other threads and fixes its contents.
                decoder.Freeze();

                var image = FromBitmap(decoder, Path.GetFileName(path));
                // An image that cannot be encoded still attaches by path, with no media type, so
                // IsImage is false.
                if (image == null)
                {
                    // Encoding failed; fall back to referencing the file by path.
                    image = new Attachment { DisplayName = Path.GetFileName(path), FilePath = Path.GetFullPath(path) };
                }
                return image;
            }
            catch (Exception ex)
            {
                BridgeLog.Write("attach: could not read '" + path + "': " + ex.Message);
                return null;
            }
        }

        public static Attachment FromBitmap(BitmapSource source, string name)
        {
            if (source == null)
            {
                return null;
            }

            try
            {
                // Scale is capped at 1 so small images are never enlarged; a 3136×1000 image gets
                // 0.5 and becomes 1568×500.
                var scale = Math.Min(1, MaxImageEdge / (double)Math.Max(source.PixelWidth, source.PixelHeight));
                BitmapSource frame = source;
                if (scale < 1)
                {
                    frame = new TransformedBitmap(source, new ScaleTransform(scale, scale));
                    frame.Freeze();
                }

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(frame));

                using (var ms = new MemoryStream())
                {
                    encoder.Save(ms);
                    var bytes = ms.ToArray();
                    return new Attachment
                    {
                        DisplayName = name ?? "pasted image",
                        MediaType = "image/png",
                        Base64 = Convert.ToBase64String(bytes),
                        ApproximateBytes = bytes.Length,
                    };
                }
            }
            catch (Exception ex)
            {
                BridgeLog.Write("attach: could not encode an image: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Everything currently on the clipboard that this panel can carry: files copied
        /// from Explorer, and pixels (screenshots, copied pictures).
        ///
        /// WPF clipboard access can transiently throw when another process has the
        /// clipboard open, and that has to degrade to "nothing to paste" rather than an
        /// unhandled exception inside an input handler.
        /// </summary>
        public static IList<Attachment> FromClipboard()
        {
            var result = new List<Attachment>();
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    foreach (var path in Clipboard.GetFileDropList())
                    {
                        var file = FromPath(path);
                        if (file != null)
                        {
                            result.Add(file);
                        }
                    }

                    // Files found on the clipboard take precedence; pixels are read only when no
                    // listed path produced an attachment.
                    if (result.Count > 0)
                    {
                        return result;
                    }
                }

                if (Clipboard.ContainsImage())
                {
                    // The time in the name keeps several pasted images distinguishable in the chip
                    // row.
                    var image = FromBitmap(Clipboard.GetImage(), "pasted image " + DateTime.Now.ToString("HH:mm:ss"));
                    if (image != null)
                    {
                        result.Add(image);
                    }
                }
            }
            catch (Exception ex)
            {
                BridgeLog.Write("attach: clipboard read failed: " + ex.Message);
            }

            return result;
        }

        private static string MediaTypeFor(string path)
        {
            switch (Path.GetExtension(path ?? "").ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".webp": return "image/webp";
                default: return null;
            }
        }

        public string Describe()
        {
            if (!IsImage)
            {
                // Non-image attachments describe themselves by full path, not display name.
                return FilePath;
            }
            // Sizes under 1 KB still show as 1 KB rather than 0.
            var kb = Math.Max(1, ApproximateBytes / 1024);
            return DisplayName + " · " + kb + " KB, sent inline as PNG";
        }
    }
}
