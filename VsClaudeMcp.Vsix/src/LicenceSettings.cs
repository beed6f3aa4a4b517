/*
 * Builds the licence section of the settings panel as a vertical stack: a status line, a note
 * line, a key box with an Activate button, a remove button and a buy link, all drawn in Visual
 * Studio's environment colours. What is visible is decided by Refresh, which reads the verdict
 * from LicenceService.Current and shows or hides each part. Activate, Remove, the service's
 * Changed event and Loaded each end in a Refresh on the control's Dispatcher. The Changed handler
 * is attached on Loaded and removed on Unloaded, so it is held only while the control is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;

namespace VsClaudeMcp.Vsix
{
   // The licence block in the panel's settings: what state the licence
   // is in, the key box, and a way back out once a key is in.
   internal sealed class LicenceSettings : StackPanel
   {
      private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };
      /// <summary>
      /// The note line shows progress text, an activation problem passed to Refresh, or the
      /// service's KeyProblem; Refresh collapses it when that text is null or empty.
      /// </summary>
      private readonly TextBlock _problem = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
      private readonly TextBox _key = new TextBox { Margin = new Thickness(0, 0, 6, 0), FontFamily = new FontFamily("Consolas") };
      private readonly Button _activate = new Button { Content = "Activate", Padding = new Thickness(10, 2, 10, 2) };
      private readonly Button _remove = new Button
      {
         Content = "Remove the licence from this computer",
         Padding = new Thickness(10, 2, 10, 2),
         HorizontalAlignment = HorizontalAlignment.Left,
         Margin = new Thickness(0, 6, 0, 0)
      };
      private readonly TextBlock _buy = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
      private readonly Grid _keyRow = new Grid();

      public LicenceSettings()
      {
         // Resource references follow the theme's text brush, so these blocks recolour when the
         // theme changes without being rebuilt.
         foreach (TextBlock t in new[] { _status, _problem, _buy })
            t.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
         _problem.Opacity = 0.85;

         _key.SetResourceReference(Control.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
         _key.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
         _key.SetResourceReference(Control.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
         _key.ToolTip = "Your Wheelhouse licence key: WH-XXXXX-XXXXX-XXXXX-XXXXX";
         VsTheme.ThemeButton(_activate);
         VsTheme.ThemeButton(_remove);

         // The key box takes all the star width left over, and Activate takes only the width it
         // needs.
         _keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
         _keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
         Grid.SetColumn(_key, 0);
         Grid.SetColumn(_activate, 1);
         _keyRow.Children.Add(_key);
         _keyRow.Children.Add(_activate);

         var buy = new Hyperlink(new Run("Buy a licence"));
         buy.SetResourceReference(TextElement.ForegroundProperty, EnvironmentColors.ControlLinkTextBrushKey);
         // A fixed address is used when there is no current service or its BuyUrl is null.
         buy.Click += (s, e) => LicenceView.Open(LicenceService.Current?.BuyUrl
                                                 ?? "https://licensing.example/buy");
         _buy.Inlines.Add(buy);

         Children.Add(_status);
         Children.Add(_problem);
         Children.Add(_keyRow);
         Children.Add(_remove);
         Children.Add(_buy);

         // A null result from ActivateAsync means the key was accepted, so the key box is cleared;
         // any other result is the problem text, passed to Refresh for the note line.
         _activate.Click += async (s, e) =>
         {
            var svc = LicenceService.Current;
            // With no service the click does nothing and the button stays enabled.
            if (svc == null) return;
            // The button stays disabled until the check answers, so repeated clicks cannot start
            // overlapping activations.
            _activate.IsEnabled = false;
            _problem.Text = "Checking the key...";
            _problem.Visibility = Visibility.Visible;
            string problem = await svc.ActivateAsync(_key.Text);
            await Dispatcher.InvokeAsync(() =>
            {
               _activate.IsEnabled = true;
               if (problem == null) _key.Clear();
               Refresh(problem);
            });
         };

         _remove.Click += async (s, e) =>
         {
            var svc = LicenceService.Current;
            if (svc == null) return;
            _remove.IsEnabled = false;
            await svc.RemoveKeyAsync();
            // Refresh(null) afterwards hides the remove button unless the service still reports
            // HasKey.
            await Dispatcher.InvokeAsync(() => { _remove.IsEnabled = true; Refresh(null); });
         };

         Loaded += (s, e) =>
         {
            if (LicenceService.Current != null)
            {
               // Loaded can fire more than once, so removing the handler before adding it keeps
               // OnChanged from being attached twice.
               LicenceService.Current.Changed -= OnChanged;
               LicenceService.Current.Changed += OnChanged;
            }
            Refresh(null);
         };
         Unloaded += (s, e) =>
         {
            // Detaching on unload means the service's event no longer holds a reference to this
            // control.
            if (LicenceService.Current != null) LicenceService.Current.Changed -= OnChanged;
         };
      }

      private void OnChanged()
      {
         // BeginInvoke queues the refresh on the control's thread without blocking whoever raised
         // Changed.
         Dispatcher.BeginInvoke(new Action(() => Refresh(null)));
      }

      private void Refresh(string problem)
      {
         LicenceService svc = LicenceService.Current;
         // With no service the verdict defaults to Unconfigured, which leaves only the text saying
         // no licence is needed.
         LicenceVerdict v = svc?.Verdict ?? LicenceVerdict.Of(LicenceStanding.Unconfigured, true);

         if (v.Standing == LicenceStanding.Unconfigured)
         {
            _status.Text = "No licence is needed for this build of Wheelhouse.";
            _problem.Visibility = _keyRow.Visibility = _remove.Visibility = _buy.Visibility = Visibility.Collapsed;
            return;
         }

         // Seats is nullable, so a null count fails the test. Licensed with 3 seats appends " · 3
         // seats"; 1 seat appends nothing.
         _status.Text = v.Describe() + (v.Standing == LicenceStanding.Licensed && v.Seats > 1
                                                   ? " · " + v.Seats + " seats" : "");
         // A problem passed in outranks the service's KeyProblem.
         string note = problem ?? svc?.KeyProblem;
         _problem.Text = note ?? "";
         _problem.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;

         bool licensed = v.Standing == LicenceStanding.Licensed;
         _keyRow.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
         _buy.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
         // This depends only on a stored key, not on the standing, so Remove can also show
         // alongside the key row.
         _remove.Visibility = (svc != null && svc.HasKey) ? Visibility.Visible : Visibility.Collapsed;
      }
   }
}
