/*
 * Modal settings form that edits a RegCfg in place. The constructor fills every control from the
 * configuration, then marks itself initialized and applies the proxy checkbox once so the proxy
 * fields match the loaded value. OK parses the two ports first and then writes each field back,
 * while Cancel changes nothing. Choosing a connection type replaces the port with that type's
 * default port.
 */
using System;
using System.Windows.Forms;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    public partial class ConfigDlg : Form
    {
        /// <summary>
        /// Owned by the caller and written directly on OK, so the caller sees the changes without
        /// any copy step.
        /// </summary>
        private readonly RegCfg m_config;
        readonly ITelTrace Trace;
        /// <summary>
        /// Set only at the end of the constructor. Every handler returns early until then.
        /// </summary>
        readonly Boolean m_initialized;

        internal ConfigDlg(RegCfg a_config, ITelTrace a_trace = null)
        {
            if (a_config == null)
                throw new ArgumentNullException(nameof(a_config));

            m_config = a_config;
            Trace = a_trace.Verify();

            InitializeComponent();

            cbConnectionType.Items.AddRange(new Object[] { BSConnectionType.http, BSConnectionType.https, BSConnectionType.tcp, BSConnectionType.tls });

            // Setting the selection raises SelectedIndexChanged while m_initialized is still
            // false, so the saved port is not replaced by the type's default.
            cbConnectionType.SelectedItem = m_config.ConnectionType;
            txtHost.Text = m_config.ConnectionHost;
            txtPort.Text = m_config.ConnectionPort.ToString();
            txtAuthName.Text = m_config.AuthName;
            txtAuthPwd.Text = m_config.AuthPwd;
            txtUriPrefix.Text = m_config.UriPrefix;
            txtEnterpriseUserName.Text = m_config.EnterpriseUserName;
            ckCallControlUserAuthentication.Checked = m_config.CallControlUserAuthentication;

            // This raises CheckedChanged while m_initialized is false, so it is ignored here.
            ckProxyEnabled.Checked = m_config.ProxyEnabled;
            txtProxyHost.Text = m_config.ProxyHost;
            txtProxyPort.Text = m_config.ProxyPort.ToString();
            txtProxyUserName.Text = m_config.ProxyUserName;
            txtProxyUserPwd.Text = m_config.ProxyUserPwd;

            txtLocalIP.Text = m_config.LocalIP;

            txtLineName.Text = m_config.LineName;
            txtLineAddress.Text = m_config.LineAddress;

            m_initialized = true;
            
            // Applies the loaded proxy setting now that the handler is allowed to run.
            ckUseProxy_CheckedChanged(this, EventArgs.Empty);
        }

        void ckUseProxy_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_initialized) return;

            var enabled = ckProxyEnabled.Checked;
            // Disabled proxy fields keep their text, and OK still saves it.
            txtProxyHost.ReadOnly = !enabled;
            txtProxyPort.ReadOnly = !enabled;
            txtProxyUserName.ReadOnly = !enabled;
            txtProxyUserPwd.ReadOnly = !enabled;

            txtProxyHost.Enabled = enabled;
            txtProxyPort.Enabled = enabled;
            txtProxyUserName.Enabled = enabled;
            txtProxyUserPwd.Enabled = enabled;
        }

        void btOK_Click(object sender, EventArgs e)
        {
            if (!m_initialized) return;
            // Ports are converted before any field is written. If a port is empty or not a number,
            // Convert throws, nothing is saved, the error is shown and the dialog stays open.
            try
            {
                var port = System.Convert.ToInt32(txtPort.Text);
                // The proxy port is parsed even when the proxy is unchecked, so its box must still
                // hold a number for the save to succeed.
                var proxyPort = System.Convert.ToInt32(txtProxyPort.Text);
                // Unboxing the selected item throws if nothing is selected, which still happens
                // before any field has been written.
                m_config.ConnectionType = (BSConnectionType)cbConnectionType.SelectedItem;
                m_config.ConnectionHost = txtHost.Text;
                m_config.ConnectionPort = port;
                m_config.AuthName = txtAuthName.Text;
                m_config.AuthPwd = txtAuthPwd.Text;
                m_config.UriPrefix = txtUriPrefix.Text;
                m_config.EnterpriseUserName = txtEnterpriseUserName.Text;
                m_config.CallControlUserAuthentication = ckCallControlUserAuthentication.Checked;

                m_config.ProxyEnabled = ckProxyEnabled.Checked;
                m_config.ProxyHost = txtProxyHost.Text;
                m_config.ProxyPort = proxyPort;
                m_config.ProxyUserName = txtProxyUserName.Text;
                m_config.ProxyUserPwd = txtProxyUserPwd.Text;

                m_config.LocalIP = txtLocalIP.Text;

                m_config.LineName = txtLineName.Text;
                m_config.LineAddress = txtLineAddress.Text;
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Overrides the OK button's DialogResult so the form does not close.
                DialogResult = DialogResult.None;
            }
        }

        void cbConnectionType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!m_initialized) return;

            try
            {
                // Picking another type overwrites any typed port with that type's DefaultPort. A
                // failure here is only traced, and the box keeps its text.
                txtPort.Text = ((BSConnectionType)cbConnectionType.SelectedItem).DefaultPort().ToString();
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
            }
        }
    }
}
