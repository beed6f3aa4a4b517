using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The dialog building block every prompt goes through -- one theme
    /// application, one styling rule.
    /// </summary>
    internal static class VsTheme
    {
        /// <summary>Every dialog button: the themed one, which reads correctly in every VS theme.</summary>
        public static void ThemeButton(Button button)
        {
            // A null control is ignored, as in the other helpers.
            if (button == null) return;
            // A resource reference, not a fixed value, so the style follows a theme change at run
            // time.
            button.SetResourceReference(FrameworkElement.StyleProperty, VsResourceKeys.ThemedDialogButtonStyleKey);
        }

        /// <summary>A dropdown: the themed style supplies its own colours, so nothing else is set.</summary>
        public static void ThemeComboBox(ComboBox box)
        {
            if (box == null) return;
            box.SetResourceReference(FrameworkElement.StyleProperty, VsResourceKeys.ThemedDialogComboBoxStyleKey);
        }

        /// <summary>A field: background, foreground and border from the tool window's colours.</summary>
        public static void ThemeTextBox(TextBox box)
        {
            if (box == null) return;
            // Each colour is a resource reference and follows a theme change without reapplying.
            box.SetResourceReference(TextBox.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            box.SetResourceReference(TextBox.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            box.SetResourceReference(TextBox.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
        }
    }
}
