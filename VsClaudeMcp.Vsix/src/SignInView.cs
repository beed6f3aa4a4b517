/*
 * Shows the tool-window panel that takes a signed-out session through sign-in. Offer shows the
 * choice of account type. Begin starts a SignInProcess and builds the waiting screen with a
 * fallback link and a code box. OnFinished checks the result with ClaudeAuth.CheckAsync before
 * raising SignedIn with the saved resume. Handlers compare their captured process with _signIn,
 * and the async auth check compares _generation, so callbacks from a cancelled or replaced attempt
 * change nothing; each screen change clears _body and rebuilds it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.VisualStudio.PlatformUI;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Signs the extension in without leaving the tab.
    ///
    /// The panel offers sign-in where the failure is, runs the login process itself
    /// and waits for it to finish, confirms the sign-in, and then hands the session
    /// back so it can restart onto the conversation that was lost.
    /// </summary>
    internal sealed class SignInView : UserControl
    {
        /// <summary>
        /// The one login process this panel currently owns, or null; handlers capture their own
        /// process and compare it with this field to tell whether their attempt is still current.
        /// </summary>
        private SignInProcess _signIn;
        // Moves on whenever the panel does (a new attempt, Cancel, Back, Not now), so an auth
        // probe that finishes afterwards knows its answer is stale.
        private int _generation;
        /// <summary>
        /// Handed to SignedIn on success; Offer replaces null with SessionResume.Fresh, and Cancel,
        /// Back and Try again reuse it.
        /// </summary>
        private SessionResume _resume;
        /// <summary>
        /// Kept so the login process, the auth check and the re-offered screens all run against the
        /// same directory without asking the caller again.
        /// </summary>
        private string _workingDirectory;

        /// <summary>
        /// Holds only the controls of the current screen; _frame starts collapsed, so nothing shows
        /// until Offer or ShowFailure makes it visible.
        /// </summary>
        private readonly StackPanel _body = new StackPanel();
        private readonly Border _frame = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed
        };

        public SignInView()
        {
            // Resource references rather than fixed brushes, so the frame follows a theme change
            // while it is on screen.
            _frame.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            _frame.SetResourceReference(Border.BorderBrushProperty, EnvironmentColors.AccentBorderBrushKey);
            _frame.Child = _body;
            Content = _frame;
        }

        /// <summary>The extension is signed in: the session can restart onto <paramref name="resume"/>.</summary>
        public event Action<SessionResume, AuthStatus> SignedIn;

        public bool IsShowing { get { return _frame.Visibility == Visibility.Visible; } }

        /// <summary>Offer to sign in. <paramref name="lapsed"/> distinguishes "never signed in" from "signed in once, and no longer".</summary>
        public void Offer(SessionResume resume, string workingDirectory, bool lapsed)
        {
            // Cancelling first disposes any running process and advances _generation, so an
            // earlier attempt's finish or auth answer cannot overwrite this screen.
            CancelSignIn();
            _resume = resume ?? SessionResume.Fresh;
            _workingDirectory = workingDirectory;

            // Each screen is rebuilt from nothing; the new buttons' handlers close over the state
            // of this call.
            _body.Children.Clear();
            _body.Children.Add(Title(lapsed ? "Claude Code needs you to sign in again" : "Sign in to Claude"));
            _body.Children.Add(Text(lapsed
                ? "The session could not continue because Claude Code's sign-in is no longer valid. " +
                  "Sign in, and the conversation picks up where it stopped."
                : "Claude Code is not signed in on this computer. Sign in once, in your browser, " +
                  "and the session starts by itself."));

            var account = Button("Sign in with your Claude account");
            // The console flag picks the account type and travels through Begin to Try again, so a
            // retry uses the same choice.
            account.Click += delegate { Begin(console: false); };
            _body.Children.Add(account);

            var console = Button("Use an Anthropic Console account (API billing)");
            console.Click += delegate { Begin(console: true); };
            _body.Children.Add(console);

            var later = Button("Not now");
            later.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            later.Click += delegate { Hide(); };
            _body.Children.Add(later);

            _frame.Visibility = Visibility.Visible;
            // Focus goes to the primary action so Enter or Space signs in straight away.
            account.Focus();
        }

        public void Hide()
        {
            CancelSignIn();
            _body.Children.Clear();
            _frame.Visibility = Visibility.Collapsed;
        }

        private void Begin(bool console)
        {
            // Stops any previous process before starting another, so Try again never leaves two
            // login processes both reporting back.
            CancelSignIn();

            _body.Children.Clear();
            _body.Children.Add(Title("Finish signing in in your browser"));
            _body.Children.Add(Text(
                "A browser window has opened on the Claude sign-in page. When you have signed in " +
                "there, come back here: the session starts by itself."));

            // Stays collapsed until SignInUrlFound delivers a URL to fill it with.
            var linkLine = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Visibility = Visibility.Collapsed
            };
            linkLine.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            _body.Children.Add(linkLine);

            // Manual fallback: the sign-in page may show a code instead of
            // completing by itself; the user pastes it here and it is sent to the
            // login process.
            var codeLabel = Text("If the page shows a code instead, paste it here:");
            codeLabel.Margin = new Thickness(0, 8, 0, 2);
            _body.Children.Add(codeLabel);

            var codeRow = new Grid();
            codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var code = new TextBox { Margin = new Thickness(0, 0, 6, 0) };
            code.SetResourceReference(TextBox.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            code.SetResourceReference(TextBox.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            code.SetResourceReference(TextBox.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
            var submit = new Button { Content = "Submit code", Padding = new Thickness(10, 2, 10, 2) };
            VsTheme.ThemeButton(submit);
            Grid.SetColumn(code, 0);
            Grid.SetColumn(submit, 1);
            codeRow.Children.Add(code);
            codeRow.Children.Add(submit);
            _body.Children.Add(codeRow);

            var cancel = Button("Cancel");
            cancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            _body.Children.Add(cancel);

            // Captured as a local by every handler below; _signIn is later compared against it to
            // tell a live attempt from a stale one.
            var signIn = new SignInProcess();
            _signIn = signIn;

            Action sendCode = delegate
            {
                // Empty or whitespace-only input is ignored, so Enter in an empty box sends
                // nothing.
                if (String.IsNullOrWhiteSpace(code.Text))
                {
                    return;
                }
                signIn.SubmitCode(code.Text);
                code.Clear();
                // Only the label changes; the screen stays until the process reports Finished.
                codeLabel.Text = "Code sent. Waiting for Claude Code to finish signing in...";
            };
            submit.Click += delegate { sendCode(); };
            code.KeyDown += delegate(object sender, KeyEventArgs keyEvent)
            {
                if (keyEvent.Key != Key.Return)
                {
                    return;
                }
                // Marked handled so the Return key goes no further once the code is sent.
                keyEvent.Handled = true;
                sendCode();
            };
            // Cancel returns to the offer screen instead of hiding; Offer's CancelSignIn disposes
            // this process, and lapsed is false, so the title becomes "Sign in to Claude".
            cancel.Click += delegate { Offer(_resume, _workingDirectory, lapsed: false); };

            signIn.SignInUrlFound += delegate(string url)
            {
                // OnUi runs the update on the dispatcher, since the event may arrive on another
                // thread.
                OnUi(delegate
                {
                    // A URL from a process that has been cancelled or replaced is dropped.
                    if (_signIn != signIn)
                    {
                        return;
                    }
                    linkLine.Inlines.Clear();
                    linkLine.Inlines.Add(new Run("Browser didn't open? "));
                    var link = new Hyperlink(new Run("Open the sign-in page")) { NavigateUri = new Uri(url) };
                    link.SetResourceReference(TextElement.ForegroundProperty, EnvironmentColors.ControlLinkTextBrushKey);
                    link.RequestNavigate += delegate(object sender, RequestNavigateEventArgs e)
                    {
                        try
                        {
                            // Shell execution opens the URL in the default browser; a failure is
                            // only logged, and the event is marked handled either way so it goes
                            // no further.
                            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            BridgeLog.Write("auth: could not open the sign-in page: " + ex.Message);
                        }
                        e.Handled = true;
                    };
                    linkLine.Inlines.Add(link);
                    linkLine.Visibility = Visibility.Visible;
                });
            };

            signIn.Finished += delegate(int exitCode, string lastLine)
            {
                // All finish handling runs on the UI thread, where _signIn and _generation are
                // read and changed.
                OnUi(delegate { OnFinished(signIn, exitCode, lastLine, console); });
            };

            try
            {
                signIn.Start(console, _workingDirectory);
            }
            catch (Exception ex)
            {
                BridgeLog.Write("auth: could not start `claude auth login`: " + ex);
                ShowFailure("Could not start Claude Code to sign in: " + ex.Message, console);
            }
        }

        private async void OnFinished(SignInProcess signIn, int exitCode, string lastLine, bool console)
        {
            // A finish from a cancelled or replaced process is ignored; Hide, Cancel or a new
            // attempt has already disposed it.
            if (_signIn != signIn)
            {
                return;
            }
            // Cleared before disposing, so a later CancelSignIn finds nothing and does not dispose
            // it a second time.
            _signIn = null;
            signIn.Dispose();

            // An exit code of -1 ends here without an auth check and without changing the screen.
            if (exitCode == -1)
            {
                return;
            }

            // Do not trust the exit code alone: confirm against the auth probe. An answer that
            // arrives after the panel moved on is dropped.
            int generation = _generation;
            // The check is not cancelled; if the panel moves on meanwhile, the generation
            // comparison below discards the answer.
            AuthStatus status = await ClaudeAuth.CheckAsync(_workingDirectory, System.Threading.CancellationToken.None);
            if (generation != _generation)
            {
                return;
            }
            // A null status counts as not signed in and falls through to the failure screen.
            if (status != null && status.LoggedIn)
            {
                var resume = _resume;
                // The panel is hidden before SignedIn is raised, so a handler that calls Offer
                // again starts from an empty panel.
                Hide();
                try
                {
                    // Subscriber exceptions are logged and swallowed, so none escapes this async
                    // void method onto the dispatcher.
                    var handler = SignedIn;
                    if (handler != null)
                    {
                        handler(resume, status);
                    }
                }
                catch (Exception ex)
                {
                    BridgeLog.Write("panel: signed-in handler threw: " + ex);
                }
                return;
            }

            // Exit code 0 with a failed probe gives "Claude Code finished, but it still is not
            // signed in."; exit 1 with lastLine "timed out" gives "Signing in did not complete:
            // timed out"; an empty lastLine ends the sentence with a period.
            ShowFailure(exitCode == 0
                ? "Claude Code finished, but it still is not signed in."
                : "Signing in did not complete" + (String.IsNullOrEmpty(lastLine) ? "." : ": " + lastLine), console);
        }

        /// <summary>
        /// Shared by start failures and failed confirmations; Try again repeats Begin with the same
        /// account type, and Back re-offers with the saved resume.
        /// </summary>
        private void ShowFailure(string message, bool console)
        {
            _body.Children.Clear();
            _body.Children.Add(Title("Not signed in"));
            _body.Children.Add(Text(message));

            var retry = Button("Try again");
            retry.Click += delegate { Begin(console); };
            _body.Children.Add(retry);

            var back = Button("Back");
            back.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            back.Click += delegate { Offer(_resume, _workingDirectory, lapsed: false); };
            _body.Children.Add(back);

            _frame.Visibility = Visibility.Visible;
        }

        private void CancelSignIn()
        {
            // Advancing the counter makes any CheckAsync still awaited in OnFinished discard its
            // answer when it returns.
            _generation++;
            var signIn = _signIn;
            _signIn = null;
            if (signIn != null)
            {
                signIn.Dispose();
            }
        }

        /// <summary>
        /// Runs the action at once when already on the UI thread; otherwise it queues it without
        /// waiting, so the calling thread is not blocked.
        /// </summary>
        private void OnUi(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, action);
            }
        }

        /// <summary>
        /// Semibold heading in the tool-window text colour, with a small gap below before the body
        /// text.
        /// </summary>
        private static TextBlock Title(string text)
        {
            var title = new TextBlock
            {
                Text = text,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            return title;
        }

        private static TextBlock Text(string text)
        {
            // The reduced opacity sets body text off from the title while keeping the same themed
            // colour.
            var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 };
            body.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            return body;
        }

        /// <summary>
        /// Left-aligned by default; callers move secondary actions such as Not now, Cancel and Back
        /// to the right.
        /// </summary>
        private static Button Button(string text)
        {
            var button = new Button
            {
                Content = text,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Themed to match the environment, as the Submit code button is.
            VsTheme.ThemeButton(button);
            return button;
        }
    }
}
