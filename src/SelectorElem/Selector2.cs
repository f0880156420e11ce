using System;
using System.ComponentModel;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.SelectorElem
    {
    /// <summary>
    /// Редактор отборов
    /// </summary>
    public class Selector2 : Form
        {
        /// <summary>
        /// Ссылка на исходные данные отбора. При входе редактирования этот отбор не модифицируется,
        /// в случае положительного выхода из формы вхождения отбора обновляется.
        /// </summary>
        private readonly MShSelection outSelectionReference;
        /// <summary>
        /// Ссылка на отбор, задается в конструкторе формы и предназначен для внутренненей работы формы
        /// не нарушая исходные отбор в случае выхода из формы методом "ОТМЕНА".
        /// </summary>
        private readonly MShSelection workSelection;

        private System.Windows.Forms.Panel BottomPanel;

        private System.Windows.Forms.Button EnterButton;

        private System.Windows.Forms.Button CancelButton;

        public MShSelection Selection = null;
        public bool IsEnter = false;

        private SelectControl2 FSelectControl;

        /// <summary>
        /// Переменная нужна для Designer
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Rejects a null model or selection. The control edits a clone, so the caller's selection
        /// stays untouched until the user confirms.
        /// </summary>
        public Selector2(MShFullModel FModel, MShSelection Selection, String WrkBkCode = null)
            {
            if (FModel == null) throw new ArgumentNullException(nameof(FModel));
            if (Selection == null) throw new ArgumentNullException(nameof(Selection));
            InitializeComponent();

            outSelectionReference = Selection;
            //Копируем отбор, для работы с ним в РЕДАКТОРЕ отборов
            workSelection = Selection.Clone();
            FSelectControl.SelectControl2_Set(FModel, workSelection, WrkBkCode);
            }

        /// <summary>
        /// Конструктор с другим набором аргументов (для упрощения выхова из VBA!!)
        /// </summary>
        public Selector2(MShFullModel FModel, String WrkBkCode, MShSelection Selection) : this(FModel, Selection, WrkBkCode)
            {
            }
        private void EnterButton_Click(object sender, EventArgs e)
            {
            //Выходной отбор переносим (если он сформирован) в outSelection. Так как ссылка outSelectionReference была скопирована, то
            //выходной ссылка будет модифицирована. Если выборка пустая, то ничего не обновляем.
            MShSelection temp = FSelectControl.Selection;
            // A null result leaves the caller's selection as it was and reports null through
            // Selection.
            if (temp != null)
                {
                // The result is written into the object the caller passed in rather than replacing
                // it, so every holder of that reference sees the edit.
                temp.Copy(outSelectionReference);
                Selection = outSelectionReference;
                }
            else Selection = null;
            // Set even when the result is null, so IsEnter tells a confirmed empty result apart
            // from a cancel.
            IsEnter = true;
            DialogResult = DialogResult.OK;
            Close(); //Возврат отбора работает через ссылку!!
            }
        private void CancelButton_Click(object sender, EventArgs e)
            {
            // Cancel leaves IsEnter false, Selection null and the caller's selection unchanged.
            DialogResult = DialogResult.Cancel;
            Close();
            }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
            {
            if (disposing && (components != null))
                {
                components.Dispose();
                }
            base.Dispose(disposing);
            }

        #region Windows Form Designer generated code


        private void InitializeComponent()
            {
            BottomPanel = new System.Windows.Forms.Panel();
            CancelButton = new System.Windows.Forms.Button();
            EnterButton = new System.Windows.Forms.Button();
            FSelectControl = new ElveBex.SelectorElem.SelectControl2();
            BottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // BottomPanel
            // 
            BottomPanel.Controls.Add(CancelButton);
            BottomPanel.Controls.Add(EnterButton);
            BottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            BottomPanel.Location = new System.Drawing.Point(0, 656);
            BottomPanel.Name = "BottomPanel";
            BottomPanel.Size = new System.Drawing.Size(974, 48);
            BottomPanel.TabIndex = 0;
            // 
            // CancelButton
            // 
            CancelButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            CancelButton.Location = new System.Drawing.Point(856, 10);
            CancelButton.Name = "CancelButton";
            CancelButton.Size = new System.Drawing.Size(97, 26);
            CancelButton.TabIndex = 1;
            CancelButton.Text = "Отмена";
            CancelButton.UseVisualStyleBackColor = true;
            CancelButton.Click += CancelButton_Click;
            // 
            // EnterButton
            // 
            EnterButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            EnterButton.Location = new System.Drawing.Point(744, 10);
            EnterButton.Name = "EnterButton";
            EnterButton.Size = new System.Drawing.Size(97, 26);
            EnterButton.TabIndex = 0;
            EnterButton.Text = "Ввод";
            EnterButton.UseVisualStyleBackColor = true;
            EnterButton.Click += EnterButton_Click;
            // 
            // FSelectControl
            // 
            FSelectControl.Dock = System.Windows.Forms.DockStyle.Fill;
            FSelectControl.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 204);
            FSelectControl.Location = new System.Drawing.Point(0, 0);
            FSelectControl.Name = "FSelectControl";
            FSelectControl.Size = new System.Drawing.Size(974, 656);
            FSelectControl.TabIndex = 1;
            // 
            // Selector2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(974, 704);
            this.Controls.Add(FSelectControl);
            this.Controls.Add(BottomPanel);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 204);
            this.Name = "Selector2";
            this.Text = "Редактор отборов";
            BottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);

            }
        #endregion
        }
    }
