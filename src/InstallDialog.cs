/*
 * Shows a fixed-size message window that the caller fills through SetText before showing it. OK
 * closes the window, and clicking the link opens the link's text through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace InterceptorInstallActions
{
    public partial class InstallDialog : Form
    {
        public InstallDialog()
        {
            InitializeComponent();
        }

        public void SetText(string title, string message, string url)
        {
            this.Text = title;
            txtMessage.Text = message;
            lnkUrl.Text = url;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InstallDialog_Load(object sender, EventArgs e)
        {
            this.BringToFront();
            this.Focus();
        }

        private void lnkUrl_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The label's text is started directly, so the url passed to SetText is also what gets
            // opened.
            Process.Start(lnkUrl.Text);
        }
    }
}
