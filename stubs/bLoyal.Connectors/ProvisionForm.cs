// Stand-in for the loyalty service's client library: the dialog that opens a provisioning session.
using System;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;

namespace bLoyal.Connectors
{
    /// <summary>
    /// Asks for the login domain and opens a provisioning session for it and the connector key.
    /// OK closes the dialog only once the session is open; Cancel leaves ProvisionSession as it was.
    /// </summary>
    public class ProvisionForm : Form
    {
        private readonly string _domainUrl;
        private readonly string _connectorKey;

        public ProvisionForm(string domainUrl, string connectorKey, ProvisionSession session)
        {
            _domainUrl = domainUrl;
            _connectorKey = connectorKey;
            ProvisionSession = session;
            InitializeComponent();
        }

        public ProvisionSession ProvisionSession { get; private set; }

        private async void btnOk_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtLoginDomain.Text))
            {
                MessageBox.Show("Please enter the login domain.", Text);
                return;
            }
            try
            {
                btnOk.Enabled = false;
                ProvisionSession = await new ProvisioningService(new HttpClient(), _domainUrl)
                    .CreateProvisionSessionAsync(txtLoginDomain.Text.Trim(), _connectorKey).ConfigureAwait(true);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text);
            }
            finally
            {
                btnOk.Enabled = true;
            }
        }

        #region Windows Form Designer generated code

        private Label lblLoginDomain;
        private TextBox txtLoginDomain;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lblLoginDomain = new Label();
            this.txtLoginDomain = new TextBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblLoginDomain
            // 
            this.lblLoginDomain.AutoSize = true;
            this.lblLoginDomain.Location = new Point(12, 15);
            this.lblLoginDomain.Name = "lblLoginDomain";
            this.lblLoginDomain.Text = "Login Domain";
            // 
            // txtLoginDomain
            // 
            this.txtLoginDomain.Location = new Point(100, 12);
            this.txtLoginDomain.Name = "txtLoginDomain";
            this.txtLoginDomain.Size = new Size(220, 20);
            this.txtLoginDomain.TabIndex = 0;
            // 
            // btnOk
            // 
            this.btnOk.Location = new Point(164, 45);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 25);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "OK";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(245, 45);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 25);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            // 
            // ProvisionForm
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(334, 82);
            this.Controls.Add(this.lblLoginDomain);
            this.Controls.Add(this.txtLoginDomain);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProvisionForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Provision Store and Device";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
