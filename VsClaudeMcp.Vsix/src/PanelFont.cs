/*
 * Holds the panel text size in one shared field, clamped to 9–28 and stored as a single
 * invariant-culture number in a file under the local application data folder. Load restores it at
 * startup without saving or raising Changed. Set and Step clamp the size, save it and then notify
 * subscribers, so each accepted change is written before listeners hear of it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace VsClaudeMcp.Vsix;

/// <summary>
/// The assistant panel's text size, kept between sessions.
/// </summary>
internal static class PanelFont
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VsClaudeMcp",
        "font.state");

    public const double DefaultSize = 12;
    public const double MinimumSize = 9;
    public const double MaximumSize = 28;

    /// <summary>
    /// The sizes offered to the user.
    /// </summary>
    public static double[] Choices => new[] { 10.0, 11, DefaultSize, 13, 14, 16, 18, 20, 24 };

    private static double _size = DefaultSize;

    /// <summary>
    /// Read through Volatile so a size written on one thread is seen by readers on another.
    /// </summary>
    public static double Size => Volatile.Read(ref _size);

    /// <summary>
    /// The small, secondary text, kept one step below the main text and never below 8.
    /// </summary>
    public static double Small => Math.Max(8, Size - 1);

    /// <summary>
    /// Raised when the size changes.
    /// </summary>
    public static event EventHandler? Changed;

    public static void Set(double size)
    {
        size = Clamp(size);
        // Sizes within 0.01 of the current one count as unchanged, so no save or event follows;
        // for example, Set(30) while at 28 clamps to 28 and stops here.
        if (Math.Abs(size - Size) < 0.01)
            return;
        Volatile.Write(ref _size, size);
        Save(size);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Steps to the next listed size in either direction.
    /// </summary>
    public static void Step(int direction)
    {
        // Choices builds a new array on each read, so it is taken once here.
        var choices = Choices;
        var current = Size;
        if (direction > 0)
        {
            // The 0.01 margin skips the current size itself: from 12 this picks 13, and from 15 it
            // picks 16.
            foreach (var choice in choices)
                if (choice > current + 0.01) { Set(choice); return; }
            Set(choices[choices.Length - 1]);
        }
        else
        {
            // Scans from the top for the first size below the current one: from 15 this picks 14;
            // if none is smaller, the smallest choice is set.
            for (var i = choices.Length - 1; i >= 0; i--)
                if (choices[i] < current - 0.01) { Set(choices[i]); return; }
            Set(choices[0]);
        }
    }

    public static void Load()
    {
        try
        {
            if (!File.Exists(StatePath))
                return;
            // An unparsable file leaves the size at its default, and invariant culture matches
            // what Save writes.
            if (double.TryParse(File.ReadAllText(StatePath).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var size))
            {
                Volatile.Write(ref _size, Clamp(size));
                BridgeLog.Write($"font: restored text size {Size}");
            }
        }
        catch (Exception ex)
        {
            BridgeLog.Write($"font: could not restore the text size: {ex.Message}");
        }
    }

    private static double Clamp(double size) =>
        size < MinimumSize ? MinimumSize : (size > MaximumSize ? MaximumSize : size);

    private static void Save(double size)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, size.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            BridgeLog.Write($"font: could not save the text size: {ex.Message}");
        }
    }
}
