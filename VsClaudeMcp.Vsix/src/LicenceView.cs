/*
 * Builds a licence prompt inside a themed border that stays collapsed until Offer fills it. Each
 * Offer rebuilds the contents for one of two cases, an unconfirmed licence or an ended trial, and
 * stores the pending SessionResume. A successful activation hides the prompt and raises Licensed
 * with that stored value, while Hide clears and collapses it. Open starts a URL through the shell
 * and is also used by the settings panel. Title, Text and Button build the themed pieces.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;

namespace VsClaudeMcp.Vsix
{
   // The panel's licence screen. Shown when the trial has ended or the
   // licence could not be re-confirmed. It says which state the licence
   // is in, how to buy, and where to paste a key, and it goes away the
   // moment a key activates.
   internal sealed class LicenceView : UserControl
   {
      private readonly StackPanel _body = new StackPanel();
      private readonly Border _frame = new Border
      {
         BorderThickness = new Thickness(1),
         Padding = new Thickness(10),
         Margin = new Thickness(0, 6, 0, 0),
         Visibility = Visibility.Collapsed
      };

      public LicenceView()
      {
         _frame.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
         _frame.SetResourceReference(Border.BorderBrushProperty, EnvironmentColors.AccentBorderBrushKey);
         _frame.Child = _body;
         Content = _frame;
      }

      /// <summary>
      /// Raised after a key activates from this screen, carrying the resume point stored by the
      /// Offer that built it.
      /// </summary>
      public event Action<SessionResume> Licensed;

      /// <summary>
      /// Reads the frame's visibility, which Offer sets and Hide clears.
      /// </summary>
      public bool IsShowing { get { return _frame.Visibility == Visibility.Visible; } }

      // Show the screen, carrying the pending launch, so entering a key
      // right there hands it back to whoever starts the session.
      public void Offer(LicenceVerdict verdict, SessionResume resume)
      {
         LicenceService service = LicenceService.Current;
         // A null resume is replaced with SessionResume.Fresh before it is stored.
         _resume = resume ?? SessionResume.Fresh;

         // Clearing first means a repeat Offer replaces the earlier controls and their handlers
         // instead of stacking a second prompt.
         _body.Children.Clear();
         // Any standing other than LicenceUnconfirmed is worded as an ended trial, and only that
         // wording gets a buy button.
         bool unconfirmed = verdict.Standing == LicenceStanding.LicenceUnconfirmed;
         _body.Children.Add(Title(unconfirmed
            ? "Wheelhouse needs to confirm your licence"
            : "Your Wheelhouse trial has ended"));
         _body.Children.Add(Text(unconfirmed
            ? "It has been a while since Wheelhouse could reach its " +
              "licence server. Connect to the internet and it confirms " +
              "itself the next time you start a session, or enter your " +
              "key again below."
            : "Thank you for trying Wheelhouse. To keep using the panel and " +
              "the fast in-process tools, buy a licence: one payment per " +
              "developer, every future version included. Until then, " +
              "Claude Code in a terminal keeps working, using the slower " +
              "PowerShell tools."));
         if (!unconfirmed)
            _body.Children.Add(Button("Buy a licence", (s, e) =>
               Open(service?.BuyUrl ?? "https://licensing.example/buy")));

         var prompt = Text("Already have a key? Paste it here:");
         prompt.Margin = new Thickness(0, 10, 0, 2);
         _body.Children.Add(prompt);

         var row = new Grid();
         row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
         row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
         // The key box and its button are local to this Offer and captured by submit below, so
         // each rebuild gets its own pair.
         var key = new TextBox { Margin = new Thickness(0, 0, 6, 0), FontFamily = new FontFamily("Consolas") };
         key.SetResourceReference(Control.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
         key.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
         key.SetResourceReference(Control.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
         var activate = new Button { Content = "Activate", Padding = new Thickness(10, 2, 10, 2) };
         VsTheme.ThemeButton(activate);
         Grid.SetColumn(key, 0);
         Grid.SetColumn(activate, 1);
         row.Children.Add(key);
         row.Children.Add(activate);
         _body.Children.Add(row);

         var message = Text("");
         message.Margin = new Thickness(0, 6, 0, 0);
         message.Visibility = Visibility.Collapsed;
         _body.Children.Add(message);

         // Not now only hides the screen; Licensed is not raised, and _resume keeps its value
         // until the next Offer.
         var later = Button("Not now", (s, e) => Hide());
         later.HorizontalAlignment = HorizontalAlignment.Right;
         _body.Children.Add(later);

         // Activating waits on the licence service, so it runs off
         // the keystroke; the button is locked until it answers.
         Action submit = async () =>
         {
            if (service == null) return;
            activate.IsEnabled = false;
            message.Text = "Checking the key...";
            message.Visibility = Visibility.Visible;
            string problem = await service.ActivateAsync(key.Text);
            await Dispatcher.InvokeAsync(() =>
            {
               activate.IsEnabled = true;
               // A non-null result is the problem text. It replaces the progress message, and the
               // screen stays up for another try.
               if (problem != null) { message.Text = problem; return; }

               // Licensed: the screen that was asking for the key hands
               // the stashed resume point on to the session launch.
               SessionResume carried = _resume;
               Hide();
               // A handler that throws is logged and swallowed, so the exception does not leave
               // the dispatcher callback.
               try { Licensed?.Invoke(carried); }
               catch (Exception ex) { BridgeLog.Write("panel: licensed handler threw: " + ex); }
            });
         };
         // submit is an async lambda held as an Action, so both the click and the key start it and
         // return at once.
         activate.Click += (s, e) => submit();
         // Pressing Return in the key box also activates; marking the event handled stops the key
         // press going any further.
         key.KeyDown += (s, e) => { if (e.Key == Key.Return) { e.Handled = true; submit(); } };

         // The frame is shown only once its contents are built, and then the key box is given
         // focus.
         _frame.Visibility = Visibility.Visible;
         key.Focus();
      }

      public void Hide()
      {
         // Clearing the body drops this Offer's controls together with the handlers attached to
         // them.
         _body.Children.Clear();
         _frame.Visibility = Visibility.Collapsed;
      }

      private SessionResume _resume;

      internal static void Open(string url)
      {
         // UseShellExecute hands the URL to the shell to open with its default handler. Any
         // failure is logged and not thrown back to the click handler.
         try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
         catch (Exception ex) { BridgeLog.Write("licence: could not open " + url + ": " + ex.Message); }
      }

      private static TextBlock Title(string text)
      {
         var t = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold,
                                 TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
         t.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
         return t;
      }

      private static TextBlock Text(string text)
      {
         // Body text is dimmed to 0.85 opacity, setting it off from the full-opacity semibold
         // title.
         var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 };
         t.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
         return t;
      }

      private static Button Button(string text, RoutedEventHandler click)
      {
         // Every button made here is left-aligned, spaced from the element above and themed; the
         // caller sets the Not now button to the right afterwards.
         var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left,
                              Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0) };
         VsTheme.ThemeButton(b);
         b.Click += click;
         return b;
      }
   }
}
