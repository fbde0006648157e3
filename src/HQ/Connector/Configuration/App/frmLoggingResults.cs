using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace HQ.Connector.Configuration.App
{
    /// <summary>
    /// Shows the data sync log read-only, with the log file's path in the title.
    /// </summary>
    public class frmLoggingResults : Form
    {
        public frmLoggingResults(string logText, string loggingTxtPath)
        {
            InitializeComponent();
            this.Text = "DataSync Logs - " + loggingTxtPath;
            txtLog.Text = logText;
        }

        #region Windows Form Designer generated code

        private IContainer components = null;
        private TextBox txtLog;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.txtLog = new TextBox();
            this.SuspendLayout();
            // 
            // txtLog
            // 
            this.txtLog.BackColor = Color.White;
            this.txtLog.Dock = DockStyle.Fill;
            this.txtLog.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Both;
            this.txtLog.TabIndex = 0;
            this.txtLog.WordWrap = false;
            // 
            // frmLoggingResults
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 500);
            this.Controls.Add(this.txtLog);
            this.Name = "frmLoggingResults";
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
