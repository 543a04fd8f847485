using System;
using System.Windows.Forms;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>
    /// Pbx Config Form.
    /// </summary>
    public partial class ConfigDlg : Form
    {
        /// <summary>
        /// c'tor.
        /// </summary>
        public ConfigDlg()
        {
            // The text boxes are public so code outside the dialog can set and read them. btOK has
            // DialogResult.OK, which closes a modal dialog.
            InitializeComponent();
        }

        /// <summary>
        /// Handles the click event of the Ok button.
        /// </summary>
        /// <param name="sender">sender object.</param>
        /// <param name="e">Event Arguments.</param>
        private void btOK_Click(object sender, EventArgs e)
        {
        }
    }
}
