/*
 * Turns markdown text into a themed WPF FlowDocument, and copies text to the clipboard.
 * BuildDocument walks the text line by line and keeps two pieces of state between lines: plain
 * lines waiting to be joined into one paragraph, and the list currently being filled, so that
 * consecutive items share one list. Fenced code, headings and quotes close both before adding
 * their own block. AddInlines then splits each block's text into runs for code spans, links, bold
 * and italics. Colours come from resource references to Visual Studio's environment keys, so they
 * follow the theme.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Claude's markdown as a WPF document, so an answer reads with its own headings, lists, code
    /// and links in the theme's colours; and the clipboard, which another process may be holding.
    /// </summary>
    internal static class MarkdownText
    {
        /// <summary>
        /// A heading needs one to six hashes followed by whitespace; a seventh hash, or "#title"
        /// with no space, falls through to paragraph text.
        /// </summary>
        private static readonly Regex Heading = new Regex(@"^(#{1,6})\s+(.*)$");
        /// <summary>
        /// Group 1 keeps the leading whitespace, which sets the item's indent.
        /// </summary>
        private static readonly Regex Bullet = new Regex(@"^(\s*)[-*+]\s+(.*)$");
        /// <summary>
        /// Both "1." and "1)" start a numbered item. The number itself is dropped, because the list
        /// numbers its items itself.
        /// </summary>
        private static readonly Regex Numbered = new Regex(@"^(\s*)\d+[.)]\s+(.*)$");
        // Code spans, links, bold and italics, leftmost first.
        private static readonly Regex Inline = new Regex(
            @"(`(?<code>[^`]+)`)|(\[(?<text>[^\]]+)\]\((?<url>[^)\s]+)\))|(\*\*(?<bold>.+?)\*\*)|(__(?<bold2>.+?)__)|(\*(?<italic>[^*\s][^*]*?)\*)|((?<![\w])_(?<italic2>[^_\s][^_]*?)_(?![\w]))");

        public static FlowDocument BuildDocument(string markdown, double fontSize)
        {
            var document = new FlowDocument
            {
                FontSize = fontSize,
                PagePadding = new Thickness(0),
                TextAlignment = TextAlignment.Left,
            };
            // A resource reference rather than a fixed brush, so the text colour changes with the
            // theme while the document is shown.
            document.SetResourceReference(FlowDocument.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            document.FontFamily = SystemFonts.MessageFontFamily;

            // Null is treated as empty, and CRLF is normalised so that no stray carriage return
            // ends a line.
            string[] lines = (markdown ?? "").Replace("\r\n", "\n").Split('\n');
            List list = null;
            bool listOrdered = false;
            var paragraph = new List<string>();

            // Joins the collected lines with single spaces, so a hard-wrapped markdown paragraph
            // reads as one flowing paragraph.
            void FlushParagraph()
            {
                if (paragraph.Count == 0) return;
                var p = new Paragraph { Margin = new Thickness(0, 0, 0, fontSize * 0.6) };
                AddInlines(p.Inlines, string.Join(" ", paragraph));
                document.Blocks.Add(p);
                paragraph.Clear();
            }

            // Dropping the reference is enough: the List already added stays in the document, and
            // the next item starts a new one.
            void EndList() => list = null;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    FlushParagraph();
                    EndList();
                    var code = new List<string>();
                    // Collects lines up to the closing fence, which the outer loop's i++ then
                    // skips. With no closing fence, the rest of the text becomes code. Any
                    // language tag on the opening fence line is discarded.
                    for (i++; i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal); i++) code.Add(lines[i]);
                    document.Blocks.Add(CodeBlock(string.Join("\n", code), fontSize));
                    continue;
                }
                if (line.Trim().Length == 0)
                {
                    FlushParagraph();
                    EndList();
                    continue;
                }
                Match m;
                if ((m = Heading.Match(line)).Success)
                {
                    FlushParagraph();
                    EndList();
                    // The number of hashes picks the size. At fontSize 12, level 1 is 16.8, level
                    // 2 is 15, level 3 is 13.2, and deeper levels stay at 12.
                    int level = m.Groups[1].Value.Length;
                    var h = new Paragraph
                    {
                        FontWeight = FontWeights.SemiBold,
                        FontSize = fontSize * (level == 1 ? 1.4 : level == 2 ? 1.25 : level == 3 ? 1.1 : 1.0),
                        Margin = new Thickness(0, fontSize * 0.5, 0, fontSize * 0.3),
                    };
                    AddInlines(h.Inlines, m.Groups[2].Value);
                    document.Blocks.Add(h);
                    continue;
                }
                bool ordered = false;
                // The assignment inside the condition sets ordered only when the bullet pattern
                // fails and the numbered one is tried; m then holds whichever match succeeded.
                if ((m = Bullet.Match(line)).Success || (ordered = (m = Numbered.Match(line)).Success))
                {
                    FlushParagraph();
                    // A switch between bulleted and numbered items starts a new list rather than
                    // mixing marker styles.
                    if (list == null || listOrdered != ordered)
                    {
                        list = new List
                        {
                            MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                            Margin = new Thickness(0, 0, 0, fontSize * 0.6),
                            Padding = new Thickness(fontSize * 1.5, 0, 0, 0),
                        };
                        listOrdered = ordered;
                        document.Blocks.Add(list);
                    }
                    // Nesting is shown by margin only: each leading whitespace character adds half
                    // the font size, so "  - x" at fontSize 12 is indented by 12.
                    var item = new Paragraph { Margin = new Thickness(m.Groups[1].Value.Length * fontSize * 0.5, 0, 0, 0) };
                    AddInlines(item.Inlines, m.Groups[2].Value);
                    list.ListItems.Add(new ListItem(item));
                    continue;
                }
                // Only a ">" in the first column starts a quote, unlike bullets and fences, which
                // allow leading whitespace.
                if (line.StartsWith(">", StringComparison.Ordinal))
                {
                    FlushParagraph();
                    EndList();
                    var quote = new Paragraph { Margin = new Thickness(0, 0, 0, fontSize * 0.6), Padding = new Thickness(fontSize * 0.6, 0, 0, 0), BorderThickness = new Thickness(2, 0, 0, 0), FontStyle = FontStyles.Italic };
                    quote.SetResourceReference(Block.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
                    // Every leading ">" and space is stripped, so nested quotes render at one
                    // level, and each quote line becomes its own paragraph.
                    AddInlines(quote.Inlines, line.TrimStart('>', ' '));
                    document.Blocks.Add(quote);
                    continue;
                }
                // A plain line ends any open list, so text after an item starts a fresh paragraph
                // rather than continuing the item.
                EndList();
                paragraph.Add(line.Trim());
            }
            // Flushes paragraph text still pending at the end of the input, which no blank line
            // closed.
            FlushParagraph();
            return document;
        }

        private static Block CodeBlock(string code, double fontSize)
        {
            var block = new Paragraph(new Run(code))
            {
                FontFamily = new FontFamily("Consolas, Courier New"),
                FontSize = fontSize * 0.95,
                Padding = new Thickness(fontSize * 0.5),
                Margin = new Thickness(0, 0, 0, fontSize * 0.6),
            };
            block.SetResourceReference(TextElement.BackgroundProperty, EnvironmentColors.ToolWindowFloatingFrameBrushKey);
            return block;
        }

        /// <summary>
        /// Adds the text between matches as plain runs and turns each match into the matching
        /// inline element, with at tracking where the last match ended.
        /// </summary>
        private static void AddInlines(InlineCollection into, string text)
        {
            int at = 0;
            foreach (Match m in Inline.Matches(text))
            {
                if (m.Index > at) into.Add(new Run(text.Substring(at, m.Index - at)));
                // The groups are tested in the order the regex tries them, so a span matched as
                // code never shows formatting inside it.
                if (m.Groups["code"].Success)
                {
                    var code = new Run(m.Groups["code"].Value) { FontFamily = new FontFamily("Consolas, Courier New") };
                    code.SetResourceReference(TextElement.BackgroundProperty, EnvironmentColors.ToolWindowFloatingFrameBrushKey);
                    into.Add(code);
                }
                else if (m.Groups["url"].Success && Uri.TryCreate(m.Groups["url"].Value, UriKind.Absolute, out Uri uri))
                {
                    // Clicking the link passes its address to LicenceView.Open.
                    var link = new Hyperlink(new Run(m.Groups["text"].Value)) { NavigateUri = uri, ToolTip = uri.ToString() };
                    link.SetResourceReference(TextElement.ForegroundProperty, EnvironmentColors.ControlLinkTextBrushKey);
                    link.RequestNavigate += (s, e) => LicenceView.Open(e.Uri.ToString());
                    into.Add(link);
                }
                else if (m.Groups["bold"].Success || m.Groups["bold2"].Success)
                {
                    into.Add(new Bold(new Run(m.Groups["bold"].Success ? m.Groups["bold"].Value : m.Groups["bold2"].Value)));
                }
                else if (m.Groups["italic"].Success || m.Groups["italic2"].Success)
                {
                    into.Add(new Italic(new Run(m.Groups["italic"].Success ? m.Groups["italic"].Value : m.Groups["italic2"].Value)));
                }
                else
                {
                    // Reached for a link whose URL did not parse as absolute; the whole match,
                    // brackets included, is kept as text.
                    into.Add(new Run(m.Value));
                }
                at = m.Index + m.Length;
            }
            // Adds the tail after the last match, or the whole text when nothing matched.
            if (at < text.Length) into.Add(new Run(text.Substring(at)));
        }

        /// <summary>
        /// Puts the text on the clipboard; false when another process held it through every try,
        /// which WPF reports as a COMException rather than waiting.
        /// </summary>
        public static bool TrySetClipboard(string text)
        {
            // Up to five tries 50 ms apart, so a busy clipboard costs about 250 ms of sleeping
            // before the method returns false.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Null becomes an empty string, so SetText never receives null.
                    Clipboard.SetText(text ?? "");
                    return true;
                }
                catch (COMException)
                {
                    Thread.Sleep(50);
                }
            }
            BridgeLog.Write("clipboard: another program kept it open; nothing was copied.");
            return false;
        }
    }
}
