/*
 * A modal Windows Forms dialog for editing one formula string in a RichTextBox, closed with OK by
 * the "Ввод" button or with Cancel. Every text change re-runs the coloring. Hierarchy-style
 * formulas get blue brackets and dark-cyan constants, and any other non-empty text turns dark cyan
 * as a whole. F5 or a left double-click on a word opens QDRForm, which needs a model, and splices
 * its returned text into the formula. Ctrl+wheel zooms. Coloring works by moving the selection, so
 * it saves and restores the caret and uses a flag against re-entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ElveBex.ZENVIVOData;
using ElveBex.DraroTro;
using System.Text.RegularExpressions;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    public class FormulaEditor : Form
    {
        /// <summary>
        /// Zoom moves in steps of 0.1 and is clamped to the range 0.5 to 4.0.
        /// </summary>
        private const float MinimumZoomFactor = 0.5f;
        private const float MaximumZoomFactor = 4.0f;
        private const float ZoomFactorStep = 0.1f;

        /// <summary>
        /// Matches a double- or single-quoted literal, where a doubled quote inside stays part of
        /// the literal, so "a""b" is one match.
        /// </summary>
        private static readonly Regex QuotedConstantRegex = new Regex(
            @"""(?:""""|[^""])*""|'(?:''|[^'])*'",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches digits with an optional dot or comma fraction and an optional exponent, so "1,5"
        /// and "2E-3" match. The lookarounds reject digits that touch letters, digits or
        /// underscores, so "x1" is not colored.
        /// </summary>
        private static readonly Regex NumericConstantRegex = new Regex(
            @"(?<![\p{L}\p{N}_])(?:\d+(?:[\.,]\d+)?(?:[Ee][+-]?\d+)?)(?![\p{L}\p{N}_])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// English or Russian boolean words in any case, only as whole words.
        /// </summary>
        private static readonly Regex BooleanConstantRegex = new Regex(
            @"(?<![\p{L}\p{N}_])(?:TRUE|FALSE|ИСТИНА|ЛОЖЬ)(?![\p{L}\p{N}_])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// The entire trimmed text must be HIERARCHY or ИЕРАРХИЯ, optionally followed by one braced
        /// SUM, AVERAGE, MAX or MIN.
        /// </summary>
        private static readonly Regex HierarchyFormulaRegex = new Regex(
            @"^(?:HIERARCHY|ИЕРАРХИЯ)(?:\s*\{\s*(?:SUM|AVERAGE|MAX|MIN)\s*\})?$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Set while ApplyFormulaSyntaxHighlighting runs, so that a TextChanged raised during
        /// recoloring cannot start a nested pass.
        /// </summary>
        private bool syntaxHighlightingInProgress;
        /// <summary>
        /// When null, both the F5 and the double-click paths to the variable selector return at
        /// once.
        /// </summary>
        private ZenviVoFullModel fModel;
        private RichTextBox FormulaTextBox;
        private Panel BottomPanel;
        private Button CancelButtonControl;
        private Button EnterButton;
        private IContainer components = null;

        public FormulaEditor() : this(null, string.Empty)
        {
        }

        public FormulaEditor(string formula) : this(null, formula)
        {
        }

        public FormulaEditor(ZenviVoFullModel fModel, string formula)
        {
            // Must run before FormulaText is set, because the setter does nothing while
            // FormulaTextBox is null. Setting the text raises TextChanged, which triggers the
            // first coloring.
            InitializeComponent();
            this.fModel = fModel;
            this.FormulaText = formula;
        }

        public string FormulaText
        {
            // Maps a null text or a missing box to an empty string.
            get => FormulaTextBox != null ? FormulaTextBox.Text : string.Empty;
            set
            {
                if (FormulaTextBox != null)
                {
                    FormulaTextBox.Text = value ?? string.Empty;
                }
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            if (FormulaTextBox != null)
            {
                // Colors again once the form is visible, then puts the caret at the end of the
                // text with nothing selected.
                ApplyFormulaSyntaxHighlighting();
                FormulaTextBox.Focus();
                FormulaTextBox.SelectionStart = FormulaTextBox.TextLength;
                FormulaTextBox.SelectionLength = 0;
            }
        }

        private void FormulaTextBox_TextChanged(object sender, EventArgs e)
        {
            ApplyFormulaSyntaxHighlighting();
        }

        /// <summary>
        /// F5 opens the selector. Alt+Enter inserts a line break. Any other Enter, including Shift
        /// or Ctrl+Enter, clicks EnterButton, whose DialogResult OK closes the dialog.
        /// </summary>
        private void FormulaTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (FormulaTextBox == null) return;

            if (e.KeyCode == Keys.F5)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                OpenVariableSelectorForCurrentSelection();
                return;
            }

            if (e.KeyCode != Keys.Return) return;

            if (e.Alt)
            {
                // Replaces the selection with "\n" and puts the caret just after it. Suppressing
                // the key press stops the box from inserting its own break as well.
                int insertStart = FormulaTextBox.SelectionStart;
                FormulaTextBox.SelectedText = "\n";
                FormulaTextBox.SelectionStart = insertStart + 1;
                FormulaTextBox.SelectionLength = 0;
                e.SuppressKeyPress = true;
                e.Handled = true;
                return;
            }

            e.SuppressKeyPress = true;
            e.Handled = true;
            this.EnterButton.PerformClick();
        }

        /// <summary>
        /// Finds the word under the pointer. A click just past a word's last character is moved
        /// back onto that word. For "abc+d", a click on '+' at index 3 steps to index 2 and selects
        /// "abc", which becomes the search text.
        /// </summary>
        private void FormulaTextBox_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (FormulaTextBox == null || fModel == null || e.Button != MouseButtons.Left) return;

            string formulaText = FormulaTextBox.Text ?? string.Empty;
            if (formulaText.Length == 0) return;

            int charIndex = FormulaTextBox.GetCharIndexFromPosition(e.Location);
            if (charIndex < 0 || charIndex >= formulaText.Length) return;

            if (!IsFormulaWordCharacter(formulaText[charIndex])
                && charIndex > 0
                && IsFormulaWordCharacter(formulaText[charIndex - 1]))
            {
                charIndex--;
            }

            // A click on a separator that has no word character before it opens nothing.
            if (!IsFormulaWordCharacter(formulaText[charIndex])) return;

            int wordStart = charIndex;
            while (wordStart > 0 && IsFormulaWordCharacter(formulaText[wordStart - 1]))
            {
                wordStart--;
            }

            int wordEnd = charIndex + 1;
            while (wordEnd < formulaText.Length && IsFormulaWordCharacter(formulaText[wordEnd]))
            {
                wordEnd++;
            }

            int wordLength = wordEnd - wordStart;
            if (wordLength <= 0) return;

            FormulaTextBox.Select(wordStart, wordLength);
            OpenVariableSelector(wordStart, wordLength, formulaText.Substring(wordStart, wordLength));
        }

        private static bool IsFormulaWordCharacter(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_';
        }

        /// <summary>
        /// The selected text becomes the search text. With no selection, the search is empty and
        /// the result is inserted at the caret.
        /// </summary>
        private void OpenVariableSelectorForCurrentSelection()
        {
            if (FormulaTextBox == null || fModel == null) return;

            string formulaText = FormulaTextBox.Text ?? string.Empty;
            // Both values are clamped, so they always describe a range that lies inside the
            // current text.
            int selectionStart = Math.Max(0, Math.Min(FormulaTextBox.SelectionStart, formulaText.Length));
            int selectionLength = Math.Max(0, Math.Min(FormulaTextBox.SelectionLength, formulaText.Length - selectionStart));
            string searchText = selectionLength > 0
                ? formulaText.Substring(selectionStart, selectionLength)
                : null;

            OpenVariableSelector(selectionStart, selectionLength, searchText);
        }

        /// <summary>
        /// Clamps the range again, shows QDRForm modally and passes the search text only when it is
        /// not blank. On a result, the range is replaced by the returned text. For "a+bc" with
        /// start 2, length 2 and result "X1", the text becomes "a+X1" and the caret goes to 4.
        /// </summary>
        private void OpenVariableSelector(int selectionStart, int selectionLength, string searchText)
        {
            if (FormulaTextBox == null || fModel == null) return;

            string formulaText = FormulaTextBox.Text ?? string.Empty;
            selectionStart = Math.Max(0, Math.Min(selectionStart, formulaText.Length));
            selectionLength = Math.Max(0, Math.Min(selectionLength, formulaText.Length - selectionStart));

            using (QDRForm qdrForm = !string.IsNullOrWhiteSpace(searchText)
                ? new QDRForm(fModel, null, null, false, false, searchText)
                : new QDRForm(fModel, null, null))
            {
                qdrForm.ShowDialog(this);

                // Without a result or its text, the formula is left unchanged and the caret
                // returns to the start of the range.
                int caretAfter = selectionStart;
                if (qdrForm.QDRResult != null)
                {
                    string qdrText = qdrForm.QDRResult.GetQDRText(fModel);
                    if (qdrText != null)
                    {
                        string updatedText = formulaText
                            .Remove(selectionStart, selectionLength)
                            .Insert(selectionStart, qdrText);
                        // Assigning Text raises TextChanged, so the inserted reference is colored
                        // straight away.
                        FormulaTextBox.Text = updatedText;
                        caretAfter = selectionStart + qdrText.Length;
                    }
                }

                FormulaTextBox.SelectionStart = Math.Min(caretAfter, FormulaTextBox.TextLength);
                FormulaTextBox.SelectionLength = 0;
                FormulaTextBox.Focus();
            }
        }

        private void FormulaTextBox_MouseWheel(object sender, MouseEventArgs e)
        {
            // Acts only while Ctrl is held, so a plain wheel still scrolls.
            if ((ModifierKeys & Keys.Control) != Keys.Control || FormulaTextBox == null) return;

            float increment = e.Delta > 0 ? ZoomFactorStep : -ZoomFactorStep;
            float updatedZoom = Math.Max(MinimumZoomFactor, Math.Min(MaximumZoomFactor, FormulaTextBox.ZoomFactor + increment));
            // Rounding to two decimals stops float drift, so 1.0 + 0.1 is stored as 1.1 and not
            // 1.1000001.
            FormulaTextBox.ZoomFactor = (float)Math.Round(updatedZoom, 2);

            // Marking the event handled skips the box's default wheel handling for this notch.
            if (e is HandledMouseEventArgs handledEventArgs)
            {
                handledEventArgs.Handled = true;
            }
        }

        /// <summary>
        /// First resets all text to the box's ForeColor, so colors from the previous pass do not
        /// linger after edits.
        /// </summary>
        private void ApplyFormulaSyntaxHighlighting()
        {
            if (syntaxHighlightingInProgress || FormulaTextBox == null) return;

            syntaxHighlightingInProgress = true;
            try
            {
                string text = FormulaTextBox.Text ?? string.Empty;
                int originalSelectionStart = FormulaTextBox.SelectionStart;
                int originalSelectionLength = FormulaTextBox.SelectionLength;

                FormulaTextBox.SuspendLayout();
                try
                {
                    SelectAndColor(0, text.Length, FormulaTextBox.ForeColor);

                    // Trimming is used only to classify the formula. Every coloring index still
                    // refers to the untrimmed text.
                    string normalizedText = text.Trim();
                    bool isHierarchyFormula = normalizedText.StartsWith("=", StringComparison.Ordinal)
                        || HierarchyFormulaRegex.IsMatch(normalizedText);

                    // Text that is not a hierarchy formula is treated as one constant and colored
                    // dark cyan entirely.
                    if (!isHierarchyFormula)
                    {
                        if (!string.IsNullOrEmpty(normalizedText))
                        {
                            SelectAndColor(0, text.Length, Color.DarkCyan);
                        }
                        return;
                    }

                    // Brackets come first so later passes can override them. In ("a(b"), the inner
                    // '(' ends dark cyan because the quoted pass runs last.
                    for (int index = 0; index < text.Length; index++)
                    {
                        if (text[index] == '(' || text[index] == ')' || text[index] == '{' || text[index] == '}' || text[index] == '[' || text[index] == ']')
                        {
                            SelectAndColor(index, 1, Color.Blue);
                        }
                    }

                    foreach (Match match in NumericConstantRegex.Matches(text))
                    {
                        SelectAndColor(match.Index, match.Length, Color.DarkCyan);
                    }

                    foreach (Match match in BooleanConstantRegex.Matches(text))
                    {
                        SelectAndColor(match.Index, match.Length, Color.DarkCyan);
                    }

                    foreach (Match match in QuotedConstantRegex.Matches(text))
                    {
                        SelectAndColor(match.Index, match.Length, Color.DarkCyan);
                    }
                }
                finally
                {
                    // The restored selection is clamped in case it no longer fits the text.
                    int safeSelectionStart = Math.Max(0, Math.Min(originalSelectionStart, FormulaTextBox.TextLength));
                    int safeSelectionLength = Math.Max(0, Math.Min(originalSelectionLength, FormulaTextBox.TextLength - safeSelectionStart));
                    FormulaTextBox.Select(safeSelectionStart, safeSelectionLength);
                    FormulaTextBox.ResumeLayout();
                }
            }
            finally
            {
                syntaxHighlightingInProgress = false;
            }
        }

        /// <summary>
        /// Ignores ranges that are empty or start outside the text, and trims a range that runs
        /// past the end.
        /// </summary>
        private void SelectAndColor(int start, int length, Color color)
        {
            if (FormulaTextBox == null || start < 0 || length <= 0 || start >= FormulaTextBox.TextLength) return;

            int visibleLength = Math.Min(length, FormulaTextBox.TextLength - start);
            FormulaTextBox.Select(start, visibleLength);
            FormulaTextBox.SelectionColor = color;
        }

        /// <summary>
        /// Disposes the designer component container when one exists.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the text box, the button panel and the dialog. AcceptButton and CancelButton bind
        /// Enter and Escape to the two buttons. Four text box handlers are attached here.
        /// </summary>
        private void InitializeComponent()
        {
            FormulaTextBox = new RichTextBox();
            BottomPanel = new Panel();
            CancelButtonControl = new Button();
            EnterButton = new Button();
            BottomPanel.SuspendLayout();
            SuspendLayout();
            // FormulaTextBox
            FormulaTextBox.AcceptsTab = true;
            FormulaTextBox.DetectUrls = false;
            FormulaTextBox.Dock = DockStyle.Fill;
            FormulaTextBox.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            FormulaTextBox.HideSelection = false;
            FormulaTextBox.Location = new Point(8, 8);
            FormulaTextBox.Name = "FormulaTextBox";
            FormulaTextBox.ScrollBars = RichTextBoxScrollBars.Both;
            FormulaTextBox.Size = new Size(768, 372);
            FormulaTextBox.TabIndex = 0;
            FormulaTextBox.Text = "";
            FormulaTextBox.WordWrap = false;
            FormulaTextBox.TextChanged += FormulaTextBox_TextChanged;
            FormulaTextBox.KeyDown += FormulaTextBox_KeyDown;
            FormulaTextBox.MouseWheel += FormulaTextBox_MouseWheel;
            FormulaTextBox.MouseDoubleClick += FormulaTextBox_MouseDoubleClick;
            // BottomPanel
            BottomPanel.Controls.Add(CancelButtonControl);
            BottomPanel.Controls.Add(EnterButton);
            BottomPanel.Dock = DockStyle.Bottom;
            BottomPanel.Location = new Point(8, 380);
            BottomPanel.Name = "BottomPanel";
            BottomPanel.Size = new Size(768, 46);
            BottomPanel.TabIndex = 1;
            // CancelButtonControl
            CancelButtonControl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            CancelButtonControl.DialogResult = DialogResult.Cancel;
            CancelButtonControl.Location = new Point(664, 8);
            CancelButtonControl.Name = "CancelButtonControl";
            CancelButtonControl.Size = new Size(96, 30);
            CancelButtonControl.TabIndex = 1;
            CancelButtonControl.Text = "Отмена";
            CancelButtonControl.UseVisualStyleBackColor = true;
            // EnterButton
            EnterButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            EnterButton.DialogResult = DialogResult.OK;
            EnterButton.Location = new Point(562, 8);
            EnterButton.Name = "EnterButton";
            EnterButton.Size = new Size(96, 30);
            EnterButton.TabIndex = 0;
            EnterButton.Text = "Ввод";
            EnterButton.UseVisualStyleBackColor = true;
            // FormulaEditor
            AcceptButton = EnterButton;
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = CancelButtonControl;
            ClientSize = new Size(784, 434);
            Controls.Add(FormulaTextBox);
            Controls.Add(BottomPanel);
            MinimumSize = new Size(560, 300);
            Name = "FormulaEditor";
            Padding = new Padding(8);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Редактор формулы";
            BottomPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
