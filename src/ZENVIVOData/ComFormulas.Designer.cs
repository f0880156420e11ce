namespace ElveBex.ZENVIVOData
{
  partial class ComFormulas
  {
    /// <summary>
    /// Требуется переменная конструктора.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Label FormulasLabel;
    private System.Windows.Forms.ListBox FormulasListBox;
    private System.Windows.Forms.Button AddButton;
    private System.Windows.Forms.Button DeleteButton;
    private System.Windows.Forms.Label FormulaNameLabel;
    private System.Windows.Forms.TextBox FormulaNameTextBox;
    private ElveBex.SelectorElem.ExprDV FormulaExprDV;
    private System.Windows.Forms.Button EnterButton;
    private System.Windows.Forms.TextBox textBox1;
    private System.Windows.Forms.Label FrmlIdntLabel;

    /// <summary>
    /// Освободить все используемые ресурсы.
    /// </summary>
    /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Код, автоматически созданный конструктором форм Windows

    /// <summary>
    /// Обязательный метод для поддержки конструктора - не изменяйте
    /// содержимое данного метода при помощи редактора кода.
    /// </summary>
    private void InitializeComponent()
    {
      this.FormulasLabel = new System.Windows.Forms.Label();
      this.FormulasListBox = new System.Windows.Forms.ListBox();
      this.AddButton = new System.Windows.Forms.Button();
      this.DeleteButton = new System.Windows.Forms.Button();
      this.FormulaNameLabel = new System.Windows.Forms.Label();
      this.FormulaNameTextBox = new System.Windows.Forms.TextBox();
      this.EnterButton = new System.Windows.Forms.Button();
      this.textBox1 = new System.Windows.Forms.TextBox();
      this.FrmlIdntLabel = new System.Windows.Forms.Label();
      this.FormulaExprDV = new ElveBex.SelectorElem.ExprDV();
      this.SuspendLayout();
      // 
      // FormulasLabel
      // 
      this.FormulasLabel.AutoSize = true;
      this.FormulasLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.FormulasLabel.Location = new System.Drawing.Point(13, 13);
      this.FormulasLabel.Name = "FormulasLabel";
      this.FormulasLabel.Size = new System.Drawing.Size(88, 18);
      this.FormulasLabel.TabIndex = 0;
      this.FormulasLabel.Text = "Формулы:";
      // 
      // FormulasListBox
      // 
      this.FormulasListBox.FormattingEnabled = true;
      this.FormulasListBox.ItemHeight = 18;
      this.FormulasListBox.Location = new System.Drawing.Point(13, 35);
      this.FormulasListBox.Name = "FormulasListBox";
      this.FormulasListBox.Size = new System.Drawing.Size(343, 544);
      this.FormulasListBox.TabIndex = 1;
      this.FormulasListBox.SelectedIndexChanged += new System.EventHandler(this.FormulasListBox_SelectedIndexChanged);
      // 
      // AddButton
      // 
      this.AddButton.Location = new System.Drawing.Point(31, 589);
      this.AddButton.Name = "AddButton";
      this.AddButton.Size = new System.Drawing.Size(146, 29);
      this.AddButton.TabIndex = 2;
      this.AddButton.Text = "Добавить";
      this.AddButton.UseVisualStyleBackColor = true;
      this.AddButton.Click += new System.EventHandler(this.AddButton_Click);
      // 
      // DeleteButton
      // 
      this.DeleteButton.Location = new System.Drawing.Point(183, 589);
      this.DeleteButton.Name = "DeleteButton";
      this.DeleteButton.Size = new System.Drawing.Size(146, 29);
      this.DeleteButton.TabIndex = 3;
      this.DeleteButton.Text = "Удалить";
      this.DeleteButton.UseVisualStyleBackColor = true;
      // 
      // FormulaNameLabel
      // 
      this.FormulaNameLabel.AutoSize = true;
      this.FormulaNameLabel.Location = new System.Drawing.Point(383, 72);
      this.FormulaNameLabel.Name = "FormulaNameLabel";
      this.FormulaNameLabel.Size = new System.Drawing.Size(111, 18);
      this.FormulaNameLabel.TabIndex = 5;
      this.FormulaNameLabel.Text = "Наименование";
      // 
      // FormulaNameTextBox
      // 
      this.FormulaNameTextBox.Location = new System.Drawing.Point(509, 67);
      this.FormulaNameTextBox.Name = "FormulaNameTextBox";
      this.FormulaNameTextBox.Size = new System.Drawing.Size(370, 24);
      this.FormulaNameTextBox.TabIndex = 6;
      // 
      // EnterButton
      // 
      this.EnterButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.EnterButton.Location = new System.Drawing.Point(867, 633);
      this.EnterButton.Name = "EnterButton";
      this.EnterButton.Size = new System.Drawing.Size(145, 35);
      this.EnterButton.TabIndex = 8;
      this.EnterButton.Text = "Ввод";
      this.EnterButton.UseVisualStyleBackColor = true;
      this.EnterButton.Click += new System.EventHandler(this.EnterButton_Click);
      // 
      // textBox1
      // 
      this.textBox1.Location = new System.Drawing.Point(509, 35);
      this.textBox1.Name = "textBox1";
      this.textBox1.Size = new System.Drawing.Size(370, 24);
      this.textBox1.TabIndex = 10;
      // 
      // FrmlIdntLabel
      // 
      this.FrmlIdntLabel.AutoSize = true;
      this.FrmlIdntLabel.Location = new System.Drawing.Point(383, 40);
      this.FrmlIdntLabel.Name = "FrmlIdntLabel";
      this.FrmlIdntLabel.Size = new System.Drawing.Size(120, 18);
      this.FrmlIdntLabel.TabIndex = 9;
      this.FrmlIdntLabel.Text = "Идентификатор";
      // 
      // FormulaExprDV
      // 
      this.FormulaExprDV.Location = new System.Drawing.Point(386, 102);
      this.FormulaExprDV.Name = "FormulaExprDV";
      this.FormulaExprDV.Size = new System.Drawing.Size(624, 516);
      this.FormulaExprDV.TabIndex = 7;
      // 
      // ComFormulas
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(1024, 677);
      this.Controls.Add(this.textBox1);
      this.Controls.Add(this.FrmlIdntLabel);
      this.Controls.Add(this.EnterButton);
      this.Controls.Add(this.FormulaExprDV);
      this.Controls.Add(this.FormulaNameTextBox);
      this.Controls.Add(this.FormulaNameLabel);
      this.Controls.Add(this.DeleteButton);
      this.Controls.Add(this.AddButton);
      this.Controls.Add(this.FormulasListBox);
      this.Controls.Add(this.FormulasLabel);
      this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.Name = "ComFormulas";
      this.Text = "Преднастроенные формулы";
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion
  }
}
