/*
 * Captures a picture of the IDE, one of its tool or document windows, a dialog of its own process,
 * or a window of a process being debugged. It answers with the saved PNG's path and size.
 * CaptureAsync picks the target from the window argument and draws it in one of two ways: Render
 * draws a WPF element from its visual tree, and PaintWindow asks a native window to paint itself
 * into a bitmap. WPF rendering is tried first wherever an element exists. The picture is scaled
 * down to the width limit, written by Save into a temp folder that keeps only the newest files,
 * and described in JSON. All drawing happens on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;
using IAsyncServiceProvider = Microsoft.VisualStudio.Shell.IAsyncServiceProvider;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// capture_screenshot: a picture of Visual Studio, one of its windows, a dialog it shows, or the
    /// app being debugged. Visual Studio's own windows are rendered from their visual tree and
    /// other windows are asked to paint themselves, so a window covered by another application is
    /// still captured. The PNG is saved and its path answered as imagePath, which the server and
    /// the panel attach as an image.
    /// </summary>
    internal sealed class ScreenshotTools
    {
        /// <summary>
        /// Width used when max_width is absent.
        /// </summary>
        private const int DefaultMaxWidth = 1600;
        /// <summary>
        /// Save keeps this many of the newest PNGs and deletes the older ones.
        /// </summary>
        private const int KeepPictures = 30;
        /// <summary>
        /// Passed to PrintWindow as its flags.
        /// </summary>
        private const uint PrintWindowFullContent = 2;

        private readonly JoinableTaskFactory _jtf;
        private readonly DTE2 _dte;

        public ScreenshotTools(JoinableTaskFactory jtf, IAsyncServiceProvider services, DTE2 dte)
        {
            _jtf = jtf ?? throw new ArgumentNullException(nameof(jtf));
            _dte = dte ?? throw new ArgumentNullException(nameof(dte));
        }

        public async Task<string> CaptureAsync(string argumentsJson, CancellationToken ct)
        {
            Dictionary<string, string> args;
            try { args = JsonScanner.ReadObject(argumentsJson ?? "{}"); }
            catch (FormatException ex) { return Failure("Could not read the arguments: " + ex.Message, null); }
            string window = JsonScanner.Get(args, "window")?.Trim();
            bool show = JsonScanner.GetRaw(args, "show")?.Trim() == "true";
            // Clamped to 200 through 4000: a max_width of 100 becomes 200, 5000 becomes 4000, and
            // a missing value gives 1600.
            int maxWidth = Math.Min(4000, Math.Max(200, JsonScanner.GetInt(args, "max_width", DefaultMaxWidth)));

            // Every branch reads DTE windows or WPF visuals, which belong to the main thread.
            await _jtf.SwitchToMainThreadAsync(ct);
            BitmapSource picture;
            string captured;
            // An empty window argument or "ide" captures the main window. When there is no WPF
            // main window to render, it falls back to painting the native handle.
            if (string.IsNullOrEmpty(window) || window.Equals("ide", StringComparison.OrdinalIgnoreCase))
            {
                captured = "ide";
                picture = Render(Application.Current?.MainWindow) ?? PaintWindow(_dte.MainWindow.HWnd);
            }
            else if (window.Equals("dialog", StringComparison.OrdinalIgnoreCase))
            {
                IntPtr main = _dte.MainWindow.HWnd;
                // Any visible top-level window of this process other than the main window counts
                // as a dialog; the first in enumeration order is taken.
                var dialogs = TopWindows(Process.GetCurrentProcess().Id).Where(w => w.Handle != main).ToList();
                if (dialogs.Count == 0) return Failure("Visual Studio is not showing a dialog.", null);
                captured = "dialog: " + dialogs[0].Title;
                picture = PaintWindow(dialogs[0].Handle);
            }
            else if (window.Equals("app", StringComparison.OrdinalIgnoreCase) || window.StartsWith("app:", StringComparison.OrdinalIgnoreCase))
            {
                // "app" alone and "app:" with nothing after it both give a null title, so the
                // first window is taken; "app: Editor" searches for "Editor".
                string title = window.Length > 4 ? window.Substring(4).Trim() : null;
                var windows = new List<TopWindow>();
                // Windows are gathered process by process across every debugged process, each
                // process's windows in their own enumeration order.
                foreach (EnvDTE.Process p in _dte.Debugger.DebuggedProcesses) windows.AddRange(TopWindows(p.ProcessID));
                if (windows.Count == 0) return Failure("No process being debugged shows a window. A console app is better read with get_output.", null);
                // The frontmost window, which is the dialog the app shows if it shows one.
                TopWindow pick = title == null ? windows[0] : windows.FirstOrDefault(w => ShellTools.Contains(w.Title, title));
                // When nothing matches, the answer lists every window title found, so the caller
                // can retry with one of them.
                if (pick == null) return Failure("No window of the app matches '" + title + "'.", windows.Select(w => w.Title).ToList());
                captured = "app: " + pick.Title;
                picture = PaintWindow(pick.Handle);
            }
            else
            {
                EnvDTE.Window match = null;
                var captions = new List<string>();
                // Walks every DTE window and keeps all captions for the failure answer; the first
                // caption containing the argument wins.
                foreach (EnvDTE.Window w in _dte.Windows)
                {
                    string caption = w.Caption;
                    captions.Add(caption);
                    if (match == null && ShellTools.Contains(caption, window)) match = w;
                }
                // Empty and duplicate captions are dropped from the list given back.
                if (match == null) return Failure("No window's caption matches '" + window + "'.", captions.Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList());
                if (!match.Visible)
                {
                    // A hidden window is shown only on request, because showing it changes the
                    // layout and it is left open.
                    if (!show) return Failure("'" + match.Caption + "' is not visible. Pass show: true to bring it into view for the picture (it stays open).", null);
                    match.Visible = true;
                    match.Activate();
                    // The pause gives the newly shown window time to lay out and draw before it is
                    // captured. The switch afterwards puts the code back on the main thread for
                    // the DTE and WPF calls that follow.
                    await Task.Delay(300, ct);
                    await _jtf.SwitchToMainThreadAsync(ct);
                }
                captured = match.Caption;
                // The docked view is found by its exact caption and rendered. A window with no
                // such view is painted from its native handle when it has one.
                picture = Render(FindView(Application.Current?.MainWindow, match.Caption)) ?? (match.HWnd != IntPtr.Zero ? PaintWindow(match.HWnd) : null);
                if (picture == null) return Failure("'" + match.Caption + "' could not be drawn: it has no visual of its own in this layout.", null);
            }
            // Catches the branches that left a null picture, such as a main window that could
            // neither be rendered nor painted.
            if (picture == null) return Failure("Nothing could be drawn for " + captured + ".", null);

            // Only wider pictures are scaled, and the aspect ratio is kept: a 3200 by 1800 picture
            // with max_width 1600 gets factor 0.5 and comes out 1600 by 900. Narrower pictures
            // keep their size.
            bool scaled = picture.PixelWidth > maxWidth;
            if (scaled)
            {
                double factor = (double)maxWidth / picture.PixelWidth;
                picture = new TransformedBitmap(picture, new ScaleTransform(factor, factor));
            }
            string path = Save(picture);
            return new JsonWriter().BeginObject()
                .Prop("success", true)
                .Prop("imagePath", path)
                .Prop("window", captured)
                .Prop("width", picture.PixelWidth)
                .Prop("height", picture.PixelHeight)
                .Prop("scaled", scaled)
                .Prop("bindingMethod", DteTools.BindingMethod)
                .EndObject().ToString();
        }

        /// <summary>A WPF element drawn from its visual tree, theme included; null when there is none to draw.</summary>
        private static BitmapSource Render(FrameworkElement element)
        {
            // Zero-sized elements, such as ones not yet laid out, give null so the caller can fall
            // back.
            if (element == null || element.ActualWidth < 1 || element.ActualHeight < 1) return null;
            DpiScale dpi = VisualTreeHelper.GetDpi(element);
            // The pixel size is the element's size in device-independent units times the DPI
            // scale. At 150%, an 800-unit-wide element gives 1200 pixels, so the picture is not
            // blurred.
            var target = new RenderTargetBitmap((int)(element.ActualWidth * dpi.DpiScaleX), (int)(element.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            // A visual brush draws the element where it is, whatever its offset in its parent.
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
                dc.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            target.Render(visual);
            // Frozen so the bitmap can no longer change before it is encoded.
            target.Freeze();
            return target;
        }

        /// <summary>The docked view whose title is the caption: Visual Studio's docking views carry a Title.</summary>
        private static FrameworkElement FindView(DependencyObject root, string caption)
        {
            if (root == null) return null;
            // The search is breadth-first, so the shallowest matching element wins when several
            // share the caption.
            var pending = new Queue<DependencyObject>();
            pending.Enqueue(root);
            while (pending.Count > 0)
            {
                DependencyObject node = pending.Dequeue();
                // Matches by reflection on the data context: its type must be named View and its
                // Title must equal the caption exactly, by ordinal comparison. Only visible
                // elements can match, but the children of every node are still searched.
                if (node is FrameworkElement element && element.DataContext != null && element.IsVisible)
                {
                    object title = element.DataContext.GetType().GetProperty("Title")?.GetValue(element.DataContext);
                    string name = element.DataContext.GetType().Name;
                    if (name == "View" && title != null && string.Equals(title.ToString(), caption, StringComparison.Ordinal))
                        return element;
                }
                int children = VisualTreeHelper.GetChildrenCount(node);
                for (int i = 0; i < children; i++) pending.Enqueue(VisualTreeHelper.GetChild(node, i));
            }
            return null;
        }

        /// <summary>A top-level window asked to paint itself into a bitmap, so a covered window still comes out whole.</summary>
        private static BitmapSource PaintWindow(IntPtr handle)
        {
            // The window's screen rectangle gives the bitmap size. A zero handle, or one whose
            // rectangle cannot be read, gives null.
            if (handle == IntPtr.Zero || !GetWindowRect(handle, out Rect32 rect)) return null;
            int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
            if (width < 1 || height < 1) return null;
            using (var bitmap = new System.Drawing.Bitmap(width, height))
            {
                using (var g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    // The GDI+ device context must be released before the bitmap is used again,
                    // hence the finally.
                    IntPtr dc = g.GetHdc();
                    try { PrintWindow(handle, dc, PrintWindowFullContent); }
                    finally { g.ReleaseHdc(dc); }
                }
                // GetHbitmap creates a GDI object owned by the caller; it is deleted in the
                // finally once the frozen BitmapSource has been built from it.
                IntPtr hbitmap = bitmap.GetHbitmap();
                try
                {
                    BitmapSource source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                    return source;
                }
                finally { DeleteObject(hbitmap); }
            }
        }

        private static string Save(BitmapSource picture)
        {
            string folder = Path.Combine(Path.GetTempPath(), "Wheelhouse", "screenshots");
            Directory.CreateDirectory(folder);
            // Files are named by local time to the millisecond, so captures in quick succession
            // get distinct names.
            string path = Path.Combine(folder, "vs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(picture));
            using (var file = File.Create(path)) encoder.Save(file);
            // After saving, files beyond the newest KeepPictures by write time are deleted; a file
            // whose deletion raises an IOException is left in place.
            foreach (FileInfo old in new DirectoryInfo(folder).GetFiles("*.png").OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepPictures))
            {
                try { old.Delete(); } catch (IOException) { }
            }
            return path;
        }

        /// <summary>
        /// Handle and title of one top-level window, as collected by TopWindows.
        /// </summary>
        private sealed class TopWindow
        {
            public IntPtr Handle;
            public string Title;
        }

        /// <summary>A process's visible top-level windows, frontmost first.</summary>
        private static List<TopWindow> TopWindows(int processId)
        {
            var found = new List<TopWindow>();
            // The callback returns true for every window, so the enumeration always runs to the
            // end.
            EnumWindows((handle, _) =>
            {
                GetWindowThreadProcessId(handle, out uint owner);
                if (owner == processId && IsWindowVisible(handle))
                {
                    // Titles longer than the 256-character buffer are cut short.
                    var title = new StringBuilder(256);
                    GetWindowText(handle, title, title.Capacity);
                    found.Add(new TopWindow { Handle = handle, Title = title.ToString() });
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// The optional list, written under windows, names the candidates that were found, so a
        /// failed match can be retried.
        /// </summary>
        private static string Failure(string error, List<string> windows)
        {
            var w = new JsonWriter().BeginObject().Prop("success", false).Prop("error", error);
            if (windows != null) DebugTools.WriteStrings(w, "windows", windows);
            return w.Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString();
        }

        /// <summary>
        /// Sequential layout, so the fields line up with the native rectangle GetWindowRect fills:
        /// left, top, right, bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect32 { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// The callback shape that EnumWindows invokes once per top-level window.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr handle, IntPtr state);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr state);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr handle);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr handle, StringBuilder text, int max);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr handle, out Rect32 rect);
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr handle, IntPtr dc, uint flags);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
    }
}
