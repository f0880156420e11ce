/*
 * A dialog for editing one saved selection of a dictionary in the model. The constructor looks up
 * the dictionary, records the original identifier and builds a working selection, either new or
 * cloned from the one passed in. SavedSelectionForm_Init fills the text boxes and hands the
 * working selection to the editor control. The editor's change event calls ResultListboxRefresh,
 * which evaluates the rules and lists the matching dictionary values. Enter checks the identifier
 * for uniqueness and the definition for validity, and only then publishes the working selection
 * and closes with OK.
 */
using ElveBex.DraroTro;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Data;

namespace ElveBex.SelectorElem
{
  public class SavedSelectionForm : Form
  {
    /// <summary>
    /// Assigned only in EnterButton_Click on success. The constructor parameter of the same name is
    /// never stored here, so the field stays null after a cancel.
    /// </summary>
    public MShSelection Selection;
    private MShSelection SelectionWrk;
    private MShDictionary Dic = null;
    private MShFullModel FModel;
    private string WrkBkCode;
    /// <summary>
    /// Trimmed FormulaIdent of the selection being edited, or its ObjCode when FormulaIdent is
    /// blank. The uniqueness check skips this identifier, so keeping the current one is not
    /// reported as a duplicate.
    /// </summary>
    private string OriginalSelectionIdentificator = null;
    /// <summary>
    /// When false, the TextChanged handlers ignore text set by code while the fields are filled.
    /// </summary>
    private bool IsEvent = true;

    public SavedSelectionForm(MShFullModel FModel, MShSelection Selection, string DicCode, string WrkBkCode = null)
    {
      InitializeComponent();

      this.FModel = FModel;
      OriginalSelectionIdentificator = Selection == null
        ? null
        : !string.IsNullOrWhiteSpace(Selection.FormulaIdent)
          ? Selection.FormulaIdent.Trim()
          : !string.IsNullOrWhiteSpace(Selection.ObjCode)
            ? Selection.ObjCode.Trim()
            : null;

      // Every edit goes to SelectionWrk, not to the object the caller passed.
      SelectionWrk = Selection == null
        ? new MShSelection(DicCode, new SelectionRule())
        : Selection.Clone();

      this.WrkBkCode = WrkBkCode;
      // InitializeComponent has already created the controls, so the form is disposed before the
      // exception leaves the constructor.
      if(!FModel.Model.Dictionaries.TryGetValue(DicCode, out Dic))
      {
        Dispose();
        throw new ArgumentException($@"Справочник '{DicCode}' не найден.", nameof(DicCode));
      }

      // Subscribed before SetSelection, so change events raised during setup also reach
      // ResultListboxRefresh.
      SavedSelectionSelectEditorControl.OnSelectionChanged += ResultListboxRefresh;

      SavedSelectionForm_Init();
    }

    private void SavedSelectionForm_Init()
    {
      // A selection known only by ObjCode gets FormulaIdent from it, so the identifier box is not
      // empty.
      if(string.IsNullOrWhiteSpace(SelectionWrk.FormulaIdent) && !string.IsNullOrWhiteSpace(SelectionWrk.ObjCode))
        SelectionWrk.FormulaIdent = SelectionWrk.ObjCode.Trim();
      SynchronizeSelectionIdentityFields();

      IsEvent = false;
      IdentificatorTextBox.Text = SelectionWrk.FormulaIdent;
      NameTextBox.Text = SelectionWrk.ObjName;
      IsEvent = true;

      SavedSelectionSelectEditorControl.SetSelection(FModel, SelectionWrk, WrkBkCode);
    }

    private void EnterButton_Click(object sender, EventArgs e)
    {
      // The TextChanged handlers store raw text. Both values are trimmed here and the mirrored
      // fields are synced again before they are checked.
      SelectionWrk.FormulaIdent = (IdentificatorTextBox.Text ?? string.Empty).Trim();
      SelectionWrk.ObjName = (NameTextBox.Text ?? string.Empty).Trim();
      SynchronizeSelectionIdentityFields();

      // Uniqueness is checked before the definition is validated. Selection and DialogResult are
      // set only when both checks pass.
      if(!IsFormulaIdentUniqueInDictionary(SelectionWrk.FormulaIdent))
      {
        MessageBox.Show(
          $@"Сохраненный отбор с идентификатором '{SelectionWrk.FormulaIdent}' уже существует в этом справочнике.",
          "Дублирование идентификатора",
          MessageBoxButtons.OK,
          MessageBoxIcon.Warning
        );

        IdentificatorTextBox.Focus();
        IdentificatorTextBox.SelectAll();
      }
      else if(!SelectionWrk.ValidateSavedSelectionDefinition(out string SelectionValidationError))
      {
        MessageBox.Show(
          SelectionValidationError,
          "Некорректный сохраненный отбор",
          MessageBoxButtons.OK,
          MessageBoxIcon.Warning
        );

        // Focus moves to the first blank field. For any other validation error, focus stays where
        // it was.
        if(string.IsNullOrWhiteSpace(SelectionWrk.FormulaIdent))
          IdentificatorTextBox.Focus();
        else if(string.IsNullOrWhiteSpace(SelectionWrk.ObjName))
          NameTextBox.Focus();
      }
      else
      {
        Selection = SelectionWrk;
        DialogResult = DialogResult.OK;
        Close();
      }
    }

    private void ButtonCancel_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void IdentificatorTextBox_TextChanged(object sender, EventArgs e)
    {
      if(IsEvent)
      {
        SelectionWrk.FormulaIdent = IdentificatorTextBox.Text;
        SelectionWrk.ObjCode = SelectionWrk.FormulaIdent;
      }
    }

    private void NameTextBox_TextChanged(object sender, EventArgs e)
    {
      if(IsEvent)
      {
        SelectionWrk.ObjName = NameTextBox.Text;
        SelectionWrk.ObjFullName = SelectionWrk.ObjName;
      }
    }

    /// <summary>
    /// Keeps ObjCode equal to FormulaIdent and ObjFullName equal to ObjName.
    /// </summary>
    private void SynchronizeSelectionIdentityFields()
    {
      if(SelectionWrk == null)
        return;

      SelectionWrk.ObjCode = SelectionWrk.FormulaIdent;
      SelectionWrk.ObjFullName = SelectionWrk.ObjName;
    }

    /// <summary>
    /// Returns true when the dictionary has no saved selections or the identifier is blank; blank
    /// identifiers are left to ValidateSavedSelectionDefinition. Matching is trimmed and
    /// case-insensitive. Example: the saved selections are "Sales" and "Cost" and the original is
    /// "Sales", so "cost" returns false and "SALES" returns true.
    /// </summary>
    private bool IsFormulaIdentUniqueInDictionary(string formulaIdent)
    {
      if(Dic?.SavedSelection == null || string.IsNullOrWhiteSpace(formulaIdent))
        return true;

      string normalizedFormulaIdent = formulaIdent.Trim();
      foreach(var savedSelection in Dic.SavedSelection)
      {
        if(savedSelection == null)
          continue;

        string savedSelectionIdentifier = !string.IsNullOrWhiteSpace(savedSelection.FormulaIdent)
          ? savedSelection.FormulaIdent.Trim()
          : !string.IsNullOrWhiteSpace(savedSelection.ObjCode)
            ? savedSelection.ObjCode.Trim()
            : null;

        if(string.IsNullOrWhiteSpace(savedSelectionIdentifier))
          continue;

        if(!string.IsNullOrWhiteSpace(OriginalSelectionIdentificator)
          && string.Equals(savedSelectionIdentifier, OriginalSelectionIdentificator, StringComparison.OrdinalIgnoreCase))
          continue;

        if(string.Equals(savedSelectionIdentifier, normalizedFormulaIdent, StringComparison.OrdinalIgnoreCase))
          return false;
      }

      return true;
    }

    /// <summary>
    /// A negative RuleInd evaluates the whole working selection. Otherwise a clone cut to rules
    /// 0..RuleInd is evaluated, so RuleInd 1 shows the result after the first two rules. Item1 of
    /// each Status entry keys Dic.Values.
    /// </summary>
    private void ResultListboxRefresh(int RuleInd)
    {
      List<MShDicValue> RezultList = null;

      if(RuleInd < 0)
      {
        SelectionWrk.limit(FModel, true);
        RezultList = SelectionWrk.Status
          .Select(s => Dic.Values[s.Item1])
          .ToList();
      }
      else
      {
        var tmpSelection = SelectionWrk.Clone();
        tmpSelection.Rules = tmpSelection.Rules.GetRange(0, RuleInd + 1);
        tmpSelection.limit(FModel, true);

        RezultList = tmpSelection.Status
          .Select(s => Dic.Values[s.Item1])
          .ToList();
      }

      // The binding is cleared before the new list is attached. New MShDicValue objects carry
      // "name [code]" for display, so the dictionary's own values are not altered.
      ResultListBox.DataSource = null;
      if(RezultList != null)
      {
        ResultListBox.DataSource = RezultList
        .Select(rv => new MShDicValue { ValCode = rv.ValCode, ValName = $@"{rv.ValName} [{rv.ValCode}]" })
        .ToList();
        ResultListBox.ValueMember = "ValCode";
        ResultListBox.DisplayMember = "ValName";
      }
    }

    /// <summary>
    /// Освободите все используемые ресурсы.
    /// </summary>
    /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
    protected override void Dispose(bool disposing)
    {
      // Disposes the designer's component container along with the form.
      if(disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Код, автоматически созданный конструктором форм Windows

    /// <summary>
    /// Требуемый метод для поддержки конструктора — не изменяйте 
    /// содержимое этого метода с помощью редактора кода.
    /// </summary>
    private void InitializeComponent()
    {
      TopPanel = new Panel();
      NameTextBox = new TextBox();
      NameLabel = new Label();
      IdentificatorTextBox = new TextBox();
      IdentificatorLabel = new Label();
      BottomPanel = new Panel();
      ButtonCancel = new Button();
      EnterButton = new Button();
      SavedSelectionGroupBox = new GroupBox();
      SavedelectionSplitContainer = new SplitContainer();
      ResultGroupBox = new GroupBox();
      ResultListBox = new ListBox();
      SavedSelectionSelectEditorControl = new SelectEditorControl();
      TopPanel.SuspendLayout();
      BottomPanel.SuspendLayout();
      SavedSelectionGroupBox.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)SavedelectionSplitContainer).BeginInit();
      SavedelectionSplitContainer.Panel1.SuspendLayout();
      SavedelectionSplitContainer.Panel2.SuspendLayout();
      SavedelectionSplitContainer.SuspendLayout();
      ResultGroupBox.SuspendLayout();
      SuspendLayout();
      // 
      // TopPanel
      // 
      TopPanel.Controls.Add(NameTextBox);
      TopPanel.Controls.Add(NameLabel);
      TopPanel.Controls.Add(IdentificatorTextBox);
      TopPanel.Controls.Add(IdentificatorLabel);
      TopPanel.Dock = DockStyle.Top;
      TopPanel.Location = new Point(0, 0);
      TopPanel.Name = "TopPanel";
      TopPanel.Size = new Size(585, 80);
      TopPanel.TabIndex = 0;
      // 
      // NameTextBox
      // 
      NameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      NameTextBox.Location = new Point(164, 40);
      NameTextBox.Name = "NameTextBox";
      NameTextBox.Size = new Size(412, 24);
      NameTextBox.TabIndex = 4;
      NameTextBox.TextChanged += NameTextBox_TextChanged;
      // 
      // NameLabel
      // 
      NameLabel.AutoSize = true;
      NameLabel.Location = new Point(14, 43);
      NameLabel.Name = "NameLabel";
      NameLabel.Size = new Size(111, 18);
      NameLabel.TabIndex = 3;
      NameLabel.Text = @"Наименование";
      // 
      // IdentificatorTextBox
      // 
      IdentificatorTextBox.Location = new Point(164, 10);
      IdentificatorTextBox.Name = "IdentificatorTextBox";
      IdentificatorTextBox.Size = new Size(244, 24);
      IdentificatorTextBox.TabIndex = 2;
      IdentificatorTextBox.TextChanged += IdentificatorTextBox_TextChanged;
      // 
      // IdentificatorLabel
      // 
      IdentificatorLabel.AutoSize = true;
      IdentificatorLabel.Location = new Point(14, 13);
      IdentificatorLabel.Name = "IdentificatorLabel";
      IdentificatorLabel.Size = new Size(120, 18);
      IdentificatorLabel.TabIndex = 1;
      IdentificatorLabel.Text = @"Идентификатор";
      // 
      // BottomPanel
      // 
      BottomPanel.Controls.Add(ButtonCancel);
      BottomPanel.Controls.Add(EnterButton);
      BottomPanel.Dock = DockStyle.Bottom;
      BottomPanel.Location = new Point(0, 579);
      BottomPanel.Name = "BottomPanel";
      BottomPanel.Size = new Size(955, 54);
      BottomPanel.TabIndex = 1;
      // 
      // ButtonCancel
      // 
      ButtonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      ButtonCancel.Location = new Point(824, 10);
      ButtonCancel.Name = "ButtonCancel";
      ButtonCancel.Size = new Size(119, 32);
      ButtonCancel.TabIndex = 1;
      ButtonCancel.Text = @"Отмена";
      ButtonCancel.UseVisualStyleBackColor = true;
      ButtonCancel.Click += ButtonCancel_Click;
      // 
      // EnterButton
      // 
      EnterButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      EnterButton.Location = new Point(688, 10);
      EnterButton.Name = "EnterButton";
      EnterButton.Size = new Size(119, 32);
      EnterButton.TabIndex = 0;
      EnterButton.Text = @"Ввод";
      EnterButton.UseVisualStyleBackColor = true;
      EnterButton.Click += EnterButton_Click;
      // 
      // SavedSelectionGroupBox
      // 
      SavedSelectionGroupBox.Controls.Add(SavedelectionSplitContainer);
      SavedSelectionGroupBox.Dock = DockStyle.Fill;
      SavedSelectionGroupBox.Location = new Point(0, 0);
      SavedSelectionGroupBox.Name = "SavedSelectionGroupBox";
      SavedSelectionGroupBox.Size = new Size(955, 579);
      SavedSelectionGroupBox.TabIndex = 2;
      SavedSelectionGroupBox.TabStop = false;
      SavedSelectionGroupBox.Text = "Сохраненный отбор";
      // 
      // SavedelectionSplitContainer
      // 
      SavedelectionSplitContainer.Dock = DockStyle.Fill;
      SavedelectionSplitContainer.Location = new Point(3, 20);
      SavedelectionSplitContainer.Name = "SavedelectionSplitContainer";
      // 
      // SavedelectionSplitContainer.Panel1
      // 
      SavedelectionSplitContainer.Panel1.Controls.Add(SavedSelectionSelectEditorControl);
      SavedelectionSplitContainer.Panel1.Controls.Add(TopPanel);
      // 
      // SavedelectionSplitContainer.Panel2
      // 
      SavedelectionSplitContainer.Panel2.Controls.Add(ResultGroupBox);
      SavedelectionSplitContainer.Size = new Size(949, 556);
      SavedelectionSplitContainer.SplitterDistance = 585;
      SavedelectionSplitContainer.TabIndex = 2;
      // 
      // ResultGroupBox
      // 
      ResultGroupBox.Controls.Add(ResultListBox);
      ResultGroupBox.Dock = DockStyle.Fill;
      ResultGroupBox.Location = new Point(0, 0);
      ResultGroupBox.Name = "ResultGroupBox";
      ResultGroupBox.Size = new Size(360, 556);
      ResultGroupBox.TabIndex = 0;
      ResultGroupBox.TabStop = false;
      ResultGroupBox.Text = "Результат отбора";
      // 
      // ResultListBox
      // 
      ResultListBox.Dock = DockStyle.Fill;
      ResultListBox.FormattingEnabled = true;
      ResultListBox.ItemHeight = 18;
      ResultListBox.Location = new Point(3, 20);
      ResultListBox.Name = "ResultListBox";
      ResultListBox.Size = new Size(354, 533);
      ResultListBox.TabIndex = 0;
      // 
      // SavedSelectionSelectEditorControl
      // 
      SavedSelectionSelectEditorControl.AutoSize = true;
      SavedSelectionSelectEditorControl.Dock = DockStyle.Fill;
      SavedSelectionSelectEditorControl.Location = new Point(0, 80);
      SavedSelectionSelectEditorControl.Name = "SavedSelectionSelectEditorControl";
      SavedSelectionSelectEditorControl.Size = new Size(585, 476);
      SavedSelectionSelectEditorControl.TabIndex = 2;
      // 
      // SavedSelectionForm
      // 
      AutoScaleDimensions = new SizeF(9F, 18F);
      AutoScaleMode = AutoScaleMode.Font;
      AutoValidate = AutoValidate.EnableAllowFocusChange;
      ClientSize = new Size(955, 633);
      Controls.Add(SavedSelectionGroupBox);
      Controls.Add(BottomPanel);
      Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
      Name = "SavedSelectionForm";
      Text = @"Редактор отбора";
      TopPanel.ResumeLayout(false);
      TopPanel.PerformLayout();
      BottomPanel.ResumeLayout(false);
      SavedSelectionGroupBox.ResumeLayout(false);
      SavedelectionSplitContainer.Panel1.ResumeLayout(false);
      SavedelectionSplitContainer.Panel1.PerformLayout();
      SavedelectionSplitContainer.Panel2.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)SavedelectionSplitContainer).EndInit();
      SavedelectionSplitContainer.ResumeLayout(false);
      ResultGroupBox.ResumeLayout(false);
      ResumeLayout(false);
    }
    private System.ComponentModel.IContainer components = null;
    private Panel TopPanel;
    private Panel BottomPanel;
    private Button ButtonCancel;
    private Button EnterButton;
    private TextBox NameTextBox;
    private Label NameLabel;
    private TextBox IdentificatorTextBox;
    private Label IdentificatorLabel;
    private GroupBox SavedSelectionGroupBox;
    private SplitContainer SavedelectionSplitContainer;
    private GroupBox ResultGroupBox;
    private ListBox ResultListBox;
    private SelectEditorControl SavedSelectionSelectEditorControl;
    #endregion

  }
}
