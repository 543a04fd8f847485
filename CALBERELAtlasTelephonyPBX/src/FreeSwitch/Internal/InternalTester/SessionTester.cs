using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Internal.InternalTester
{
    /// <summary>
    /// Just a small test class for the FsInternalSessionManager.
    /// </summary>
    public partial class SessionTester : Form
    {
        /// <summary>
        /// The session managaer.
        /// </summary>
        private CALBEREL.Atlas.Telephony.PBX.Internal.FsInternalSessionManager m_sessionManager = null;

        /// <summary>
        /// External Tester buils on winform.
        /// </summary>
        /// <param name="a_sessionManager"></param>
        public SessionTester(CALBEREL.Atlas.Telephony.PBX.Internal.FsInternalSessionManager a_sessionManager)
        {
            InitializeComponent();
            this.m_sessionManager = a_sessionManager;           

            // Both handlers are attached here, so a null a_sessionManager throws. Events may
            // arrive on a non-UI thread, so the handler below marshals before touching the text
            // box.
            m_sessionManager.OnServiceStateChanged += OnServiceStateChanged;
            m_sessionManager.OnSessionStateChanged += OnSessionStateChanged;

        }

        /// <summary>
        /// Test OnSessionStateChanged event.
        /// </summary>
        /// <param name="a_obj">Sender Object.</param>
        /// <param name="a_args">Event arguments.</param>
        internal void OnSessionStateChanged(Object a_obj, CALBEREL.Atlas.Telephony.PBX.Internal.SessionEventArgs a_args)
        {
        }

        /// <summary>
        /// OnServiceStateChanged event handler (Delegate).
        /// </summary>
        /// <param name="a_obj">Sender object.</param>
        /// <param name="a_args">Event arguments.</param>
        private delegate void OnServiceStateChangedDelegate(Object a_obj, CALBEREL.Atlas.Telephony.PBX.Internal.ServiceEventArgs a_args);

        /// <summary>
        /// OnServiceStateChanged event handler.
        /// </summary>
        /// <param name="a_obj">Sender object.</param>
        /// <param name="a_args">Event arguments.</param>
        private void OnServiceStateChanged(Object a_obj, CALBEREL.Atlas.Telephony.PBX.Internal.ServiceEventArgs a_args)
        {
            // A null argument is ignored, which leaves the display as it was.
            if (a_args == null)
                return;

            // Off the UI thread, the handler calls itself again through Invoke. Invoke blocks the
            // raising thread until the UI thread has run the call, and that second call takes the
            // else branch.
            if (txt_status.InvokeRequired == true)
            {   // A thread other than the main was calling the dialog. Invoke the calling thread in order to allow safe access.
                // An efficient alternative is to use BackgroundWorker.ReportProgress from another thread, 
                // which posts straight to the main thread. Avoids explict BeginInvoke/EndInvoke calls.
                OnServiceStateChangedDelegate onServiceStateChangedDelegate = new OnServiceStateChangedDelegate(OnServiceStateChanged);
                txt_status.Invoke(onServiceStateChangedDelegate, a_obj, a_args);
            }
            else
            {
                switch (a_args.State)
                {
                    case CALBEREL.Atlas.Telephony.PBX.Internal.ServiceState.InService:
                        txt_status.BackColor = Color.Green;
                        txt_status.Text = "InService";
                        break;

                    case CALBEREL.Atlas.Telephony.PBX.Internal.ServiceState.OutOfService:
                        txt_status.BackColor = Color.Red;
                        txt_status.Text = "OutOfService";
                        break;

                    // Any other state shows orange with "Unknown", the same text the box starts
                    // with.
                    default:
                        txt_status.BackColor = Color.Orange;
                        txt_status.Text = "Unknown";
                        break;
                }
            }
        }
    }
}
