using System;
using System.Drawing;
using System.Windows.Forms;
using ElveBex.DraroTro;

namespace ElveBex.MSHRepModel
{
    /// <summary>
    /// Диалог соответствия действия задания с внешними данными (поля таблицы/файла для показателей и
    /// справочников). Открывается по имени из MShGnOperationsRegistrar (RequestTaskActionFromFieldsMappingDialog);
    /// тело - TaskFieldsMapping, который правит копию действия. После OK IsEnter = true, TskActn - настроенное действие.
    /// </summary>
    public class FieldsMapping : Form
    {
        public bool IsEnter { get; private set; } = false;
        public MshTaskAction TskActn { get; private set; } = null;

        private TaskFieldsMapping Mapping;
        private FlowLayoutPanel ButtonsPanel;
        private Button OkButton;
        private Button CancelButton2;

        /// <param name="TableDataCode">Объект табличных данных, к которому относится действие: дерево показывает только его.</param>
        public FieldsMapping(MShFullModel FModel, MshTaskAction TaskAction, string Lang, string TableDataCode = null)
        {
            InitializeComponent();
            Mapping.TaskFieldsMapping_Set(FModel, TaskAction, Lang, TableDataCode, out string err);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            TskActn = Mapping.TaskAction;
            IsEnter = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            Mapping = new TaskFieldsMapping();
            ButtonsPanel = new FlowLayoutPanel();
            OkButton = new Button();
            CancelButton2 = new Button();
            SuspendLayout();
            Mapping.Dock = DockStyle.Fill;
            Mapping.Name = "Mapping";
            ButtonsPanel.Dock = DockStyle.Bottom;
            ButtonsPanel.FlowDirection = FlowDirection.RightToLeft;
            ButtonsPanel.Height = 38;
            ButtonsPanel.Padding = new Padding(6);
            ButtonsPanel.Name = "ButtonsPanel";
            CancelButton2.Text = "Отмена";
            CancelButton2.Size = new Size(90, 26);
            CancelButton2.Name = "CancelButton2";
            CancelButton2.DialogResult = DialogResult.Cancel;
            OkButton.Text = "OK";
            OkButton.Size = new Size(90, 26);
            OkButton.Name = "OkButton";
            OkButton.Click += OkButton_Click;
            ButtonsPanel.Controls.AddRange(new Control[] { CancelButton2, OkButton });
            AcceptButton = OkButton;
            CancelButton = CancelButton2;
            ClientSize = new Size(Mapping.Width, Mapping.Height + ButtonsPanel.Height);
            Controls.Add(Mapping);
            Controls.Add(ButtonsPanel);
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Соответствие с внешними данными";
            Name = "FieldsMapping";
            ResumeLayout(false);
        }
    }
}
