/*
 * Writes AI conversation text into a WinForms RichTextBox with a font style and color for each
 * run. AIProgressRichTextUpdater parses progress text into a header, stage lines and the current
 * action, writes that block, and later rewrites it in place using the character span kept in
 * AIProgressTextRanges. AIMarkdownRichTextRenderer appends a small subset of markdown at the end
 * of the box. Both classes insert text by moving the caret, setting the selection font and color,
 * replacing the empty selection, and then restoring the box's default font and color.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ElveBex.AI
{
    /// <summary>
    /// Where a progress block sits in the conversation text, so that it can be rewritten in place.
    /// </summary>
    public class AIProgressTextRanges
    {
        /// <summary>
        /// Defaults to -1. Nothing in these classes reads or sets it.
        /// </summary>
        public int EntryIndex { get; set; } = -1;
        public int BlockStart { get; set; }
        public int BlockEnd { get; set; }

        /// <summary>
        /// Moves both ends by the same delta, so the block keeps its length. For example, a 100–150
        /// block shifted by -20 becomes 80–130.
        /// </summary>
        public void Shift(int delta)
        {
            BlockStart += delta;
            BlockEnd += delta;
        }
    }

    /// <summary>
    /// Shows the progress text of a running request (see AIHighLevelTaskState.BuildProgressView):
    /// "### header", the stage lines, "**Текущие действия:**" and the current action.
    /// </summary>
    public static class AIProgressRichTextUpdater
    {
        private const string CurrentActionCaption = "**Текущие действия:**";

        /// <summary>
        /// After CRLF is turned into LF and the text is trimmed, it must start with "### " and
        /// contain the caption. For example, "### Plan\nstage 1\n**Текущие действия:**\nread" gives
        /// header "Plan", stages "stage 1" and action "read". FullText keeps the text as it was
        /// passed in.
        /// </summary>
        public static bool TryParse(string text, out AIRequestProgressView progress)
        {
            progress = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = text.Replace("\r\n", "\n").Trim();
            int captionIndex = normalized.IndexOf(CurrentActionCaption, StringComparison.Ordinal);
            if (!normalized.StartsWith("### ", StringComparison.Ordinal) || captionIndex < 0) return false;

            int headerEnd = normalized.IndexOf('\n');
            // Rejects text whose caption sits on the first line, since it then has no separate
            // header line.
            if (headerEnd < 0 || headerEnd > captionIndex) return false;
            progress = new AIRequestProgressView
            {
                FullText = text,
                HeaderText = normalized.Substring(4, headerEnd - 4).Trim(),
                StagesText = normalized.Substring(headerEnd, captionIndex - headerEnd).Trim(),
                CurrentActionText = normalized.Substring(captionIndex + CurrentActionCaption.Length).Trim()
            };
            return true;
        }

        public static AIProgressTextRanges Append(RichTextBox box, AIRequestProgressView progress, Color color)
        {
            // The block begins at the current end of the text and ends where writing stops.
            var ranges = new AIProgressTextRanges { BlockStart = box.TextLength };
            Write(box, box.TextLength, progress, color);
            ranges.BlockEnd = box.TextLength;
            return ranges;
        }

        /// <summary>
        /// Rewrites the block and returns how many characters it grew (negative when it shrank).
        /// </summary>
        public static int Update(RichTextBox box, AIProgressTextRanges ranges, AIRequestProgressView progress, Color color)
        {
            // Clamps the stored span to the current text length, so a box that was shortened is
            // still safe to select. For example, a 50–90 span in a 60-character box becomes 50–60.
            int start = Math.Max(0, Math.Min(ranges.BlockStart, box.TextLength));
            int end = Math.Max(start, Math.Min(ranges.BlockEnd, box.TextLength));
            int oldLength = end - start;
            box.Select(start, oldLength);
            box.SelectedText = string.Empty;
            int newEnd = Write(box, start, progress, color);
            ranges.BlockStart = start;
            ranges.BlockEnd = newEnd;
            // For example, an old block of 40 characters rewritten as 55 returns 15.
            return (newEnd - start) - oldLength;
        }

        private static int Write(RichTextBox box, int position, AIRequestProgressView progress, Color color)
        {
            // Writes the header followed by a blank line. The stage lines are skipped when blank,
            // and the caption is written in bold without its ** markers.
            position = Insert(box, position, (progress.HeaderText ?? string.Empty) + Environment.NewLine + Environment.NewLine, FontStyle.Bold, color);
            if (!string.IsNullOrWhiteSpace(progress.StagesText))
                position = Insert(box, position, progress.StagesText.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine + Environment.NewLine, FontStyle.Regular, color);
            position = Insert(box, position, "Текущие действия:" + Environment.NewLine, FontStyle.Bold, color);
            return Insert(box, position, progress.CurrentActionText ?? string.Empty, FontStyle.Regular, color);
        }

        internal static int Insert(RichTextBox box, int position, string text, FontStyle style, Color color)
        {
            box.SelectionStart = position;
            box.SelectionLength = 0;
            // Not disposed: the box may keep using the font object for the inserted text.
            box.SelectionFont = new Font(box.Font, style);
            box.SelectionColor = color;
            box.SelectedText = text;
            // The caret ends after the inserted text; the box may store a line break as one char.
            int end = box.SelectionStart;
            // Restores the defaults on the now-empty selection at the end of the inserted text.
            box.SelectionFont = box.Font;
            box.SelectionColor = box.ForeColor;
            return end;
        }
    }

    /// <summary>
    /// Appends markdown as formatted text: headings and **bold** in bold, list markers as bullets,
    /// `code` and fenced code in a fixed-width font.
    /// </summary>
    public static class AIMarkdownRichTextRenderer
    {
        /// <summary>
        /// Group 1 matches non-empty **bold** text lazily, so "**a** and **b**" gives two matches.
        /// Group 2 matches `code` without backticks inside it.
        /// </summary>
        private static readonly Regex InlinePattern = new Regex(@"\*\*(.+?)\*\*|`([^`]+)`", RegexOptions.CultureInvariant);

        public static void AppendMarkdown(RichTextBox box, string markdown, Color color)
        {
            // A line break is added between lines but not after the last one, so the appended text
            // gets no trailing break.
            string[] lines = (markdown ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            bool inCode = false;
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                string newLine = index < lines.Length - 1 ? Environment.NewLine : string.Empty;
                // Fence lines toggle code mode and are not written. An unclosed fence leaves all
                // the remaining lines in the code font.
                if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    inCode = !inCode;
                    continue;
                }
                if (inCode)
                {
                    AppendCode(box, line + newLine, color);
                    continue;
                }

                // A heading of one to six # signs is written in bold with its markers removed.
                Match heading = Regex.Match(line, @"^\s*#{1,6}\s+(.*)$");
                if (heading.Success)
                {
                    AIProgressRichTextUpdater.Insert(box, box.TextLength, heading.Groups[1].Value + newLine, FontStyle.Bold, color);
                    continue;
                }

                // The indentation is kept and the marker becomes a bullet, so "  - item" turns
                // into "  • item".
                Match bullet = Regex.Match(line, @"^(\s*)[-*+]\s+(.*)$");
                if (bullet.Success)
                    line = bullet.Groups[1].Value + "• " + bullet.Groups[2].Value;
                AppendInline(box, line + newLine, color);
            }
        }

        /// <summary>
        /// Walks the matches in order, writing the plain text between them in the regular style,
        /// and then appends whatever follows the last match.
        /// </summary>
        private static void AppendInline(RichTextBox box, string text, Color color)
        {
            int last = 0;
            foreach (Match match in InlinePattern.Matches(text))
            {
                if (match.Index > last)
                    AIProgressRichTextUpdater.Insert(box, box.TextLength, text.Substring(last, match.Index - last), FontStyle.Regular, color);
                if (match.Groups[1].Success)
                    AIProgressRichTextUpdater.Insert(box, box.TextLength, match.Groups[1].Value, FontStyle.Bold, color);
                else
                    AppendCode(box, match.Groups[2].Value, color);
                last = match.Index + match.Length;
            }
            if (last < text.Length)
                AIProgressRichTextUpdater.Insert(box, box.TextLength, text.Substring(last), FontStyle.Regular, color);
        }

        /// <summary>
        /// Always appends at the end, at the box's font size, and unlike Insert returns no
        /// position.
        /// </summary>
        private static void AppendCode(RichTextBox box, string text, Color color)
        {
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionFont = new Font(FontFamily.GenericMonospace, box.Font.Size);
            box.SelectionColor = color;
            box.SelectedText = text;
            box.SelectionFont = box.Font;
            box.SelectionColor = box.ForeColor;
        }
    }
}
