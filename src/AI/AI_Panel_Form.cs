/*
 * Hosts one AI panel docked to fill the form, and turns a user close into hiding plus an event, so
 * the same form can be shown again later. Closes caused by Windows shutdown or an Application.Exit
 * call go through normally.
 */
using System;
using System.Windows.Forms;

namespace ElveBex.AI
{
    // Контейнер для ИИ-панели. Использует AI_Panel_Full.

    public class AI_Panel_Form : Form
    {
        // Единственный вариант отображения панели: полное окно AI_Panel_Full.
        private AI_Panel_Full aiPanelFull;
        private System.ComponentModel.IContainer components = null;

        public AI_Panel_Form()
        {
            InitializeComponent();
            FormClosing += AI_Panel_Form_FormClosing;
        }

        public event EventHandler AIPanelCloseRequested;

        public AI_Panel_Full FullPanel => aiPanelFull;

        /// <summary>
        /// Always reports Full, whatever the panel's visibility.
        /// </summary>
        public AIWindowMode CurrentWindowMode => AIWindowMode.Full;

        public void SetWindowTitle(AIRoleGroup role)
        {
            Text = AIController.GetRoleTitle(role);
        }

        public void ShowFull()
        {
            aiPanelFull.Visible = true;
        }

        private void AI_Panel_Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            // These closes are let through because cancelling them would block shutdown or
            // application exit.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.ApplicationExitCall)
                return;
            // Cancelling keeps the form and its panel alive for reuse.
            e.Cancel = true;
            AIPanelClose();
        }

        public void AIPanelClose()
        {
            Hide();
            // Raised after Hide, so subscribers already see the form hidden.
            AIPanelCloseRequested?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.aiPanelFull = new ElveBex.AI.AI_Panel_Full();
            this.SuspendLayout();

            // aiPanelFull
            this.aiPanelFull.Dock = System.Windows.Forms.DockStyle.Fill;
            this.aiPanelFull.Name = "aiPanelFull";
            this.aiPanelFull.TabIndex = 0;

            // AI_Panel_Form
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 700);
            this.Controls.Add(this.aiPanelFull);
            this.MinimumSize = new System.Drawing.Size(760, 520);
            this.Name = "AI_Panel_Form";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ИИ-помощник";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
