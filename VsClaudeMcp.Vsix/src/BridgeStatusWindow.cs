/*
 * A Visual Studio tool window captioned "Wheelhouse" that hosts a BridgeStatusControl. When the
 * pane initializes on the UI thread, it asks the package's current instance to bind it. The Bind
 * and Set methods forward journal, solution, tool and review dependencies to the hosted control
 * and do nothing if Content is anything else. Disposing the pane disposes the control before the
 * base pane.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;

namespace VsClaudeMcp.Vsix
{
    // The Wheelhouse's own panel.
    [Guid("9C2E5A81-4F3B-4E8D-9A6C-1B7D5E2F8A04")]
    public sealed class BridgeStatusWindow : ToolWindowPane
    {
        /// <summary>
        /// Must stay equal to the Guid attribute on this class; it gives the same id as a constant
        /// string.
        /// </summary>
        public const string WindowGuidString = "9C2E5A81-4F3B-4E8D-9A6C-1B7D5E2F8A04";

        /// <summary>
        /// Used as the window's icon: image 1 in the catalog named by this GUID.
        /// </summary>
        private static readonly ImageMoniker WheelMoniker = new ImageMoniker
        {
            Guid = new Guid("C8F2BD49-AC58-40CD-945D-D1B1981E99EA"),
            Id = 1
        };

        public BridgeStatusWindow()
            : base(null)
        {
            Caption = "Wheelhouse";
            BitmapImageMoniker = WheelMoniker;
            Content = new BridgeStatusControl();
        }

        // Not in the constructor: this work needs the UI thread.
        protected override void Initialize()
        {
            base.Initialize();
            try
            {
                // Throws off the UI thread; the catch below logs it, and the window then opens
                // unbound.
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Initialize));
                // If no package instance is current, nothing is bound here.
                VsClaudeMcpPackage.Current?.BindWindow(this);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("panel: could not bind on initialize: " + ex.Message);
            }
        }

        internal void Bind(EventJournal journal, Func<string> describeBridge)
        {
            if (Content is BridgeStatusControl c)
                c.Bind(journal, describeBridge);
        }

        internal void SetSolutionDirectory(Func<string> solutionDirectory)
        {
            if (Content is BridgeStatusControl c)
                c.SolutionDirectory = solutionDirectory;
        }

        internal void SetSolutionName(Func<string> solutionName)
        {
            if (Content is BridgeStatusControl c)
                c.SolutionName = solutionName;
        }

        internal void SetTools(ToolRegistry tools)
        {
            if (Content is BridgeStatusControl c)
                c.Tools = tools;
        }

        internal void SetReview(ReviewSettings settings, DiffTools diff)
        {
            // Review settings and diff tools are set together, and only when the content is the
            // expected control.
            if (!(Content is BridgeStatusControl c))
                return;
            c.Review = settings;
            c.Diff = diff;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // When disposing is false the hosted control is left alone; only the base pane is
                // disposed.
                if (disposing)
                    (Content as BridgeStatusControl)?.Dispose();
            }
            catch (Exception ex)
            {
                BridgeLog.Write("panel: dispose failed: " + ex.Message);
            }
            finally
            {
                // Runs even if disposing the control threw, so the pane itself is always released.
                base.Dispose(disposing);
            }
        }
    }
}
