using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VsClaudeMcp.Vsix
{
    /// <summary>Tells the user, in an info bar of Visual Studio's main window, what the server's setup did or why it failed.</summary>
    internal static class SetupNotice
    {
        public static async Task ShowAsync(AsyncPackage package, SetupResult result)
        {
            string text = Describe(result);
            if (text == null) return;
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var shell = await package.GetServiceAsync(typeof(SVsShell)) as IVsShell;
            var factory = await package.GetServiceAsync(typeof(SVsInfoBarUIFactory)) as IVsInfoBarUIFactory;
            if (shell == null || factory == null
                || ErrorHandler.Failed(shell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out object host))
                || !(host is IVsInfoBarHost bar))
            {
                BridgeLog.Write("setup: " + text);
                return;
            }
            var model = new InfoBarModel(text, result.Error != null ? KnownMonikers.StatusWarning : KnownMonikers.StatusInformation, isCloseButtonVisible: true);
            bar.AddInfoBar(factory.CreateInfoBar(model));
        }

        /// <summary>The notice's words; null when there is nothing to say.</summary>
        internal static string Describe(SetupResult result)
        {
            if (result == null || !result.Noteworthy) return null;
            if (result.Error != null) return "The Claude MCP server could not be set up: " + result.Error;
            string what;
            switch (result.Decision)
            {
                case ServerCopyDecision.Install: what = "Installed the Claude MCP server " + result.BundledVersion.ToString(3) + "."; break;
                case ServerCopyDecision.Upgrade: what = "Updated the Claude MCP server to " + result.BundledVersion.ToString(3) + "."; break;
                case ServerCopyDecision.InstalledIsNewer:
                    what = "The installed Claude MCP server (" + result.InstalledVersion.ToString(3) + ") is newer than this extension's ("
                        + result.BundledVersion.ToString(3) + ") and was left as it is; update the extension."; break;
                default: what = ""; break;
            }
            if (result.Registered) what += (what.Length > 0 ? " " : "") + "Registered it for Claude Code as '" + ServerSetup.ServerName + "'; restart claude sessions to pick it up.";
            if (result.Guidance == GuidanceOutcome.OrphanMarker)
                what += (what.Length > 0 ? " " : "") + result.GuidancePath + " has only one of the guidance block's markers, so the block was not updated.";
            if (result.RegistrationError != null) what += (what.Length > 0 ? " " : "") + result.RegistrationError;
            return what;
        }
    }
}
