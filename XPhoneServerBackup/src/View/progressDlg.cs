/*
 * Shows the progress of a backup or restore run as six captioned steps, each with a check icon,
 * plus a status line and a progress bar. Initialize must run first: it stores the main form and
 * mode, marks the run as active, writes the step captions and creates the icons' window handles.
 * Worker code then calls UpdateProgress with a status text and a step code. Each step handler
 * marshals its UI changes through Invoke: it sets every other caption to regular, checks off the
 * previous step, advances the bar and bolds the current caption. The cancel button and the
 * window's close box both go through btn_cancel_Click, which raises OutCancelRequested once the
 * user confirms.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace XPhoneServerBackup.View
{
	public partial class progressDlg : Form
	{
		/// <summary>
		/// Goes in front of the method name in error texts passed to OutError, giving
		/// "progressDlg.UpdateProgress &lt;exception&gt;".
		/// </summary>
		private const string LogPrefix = "progressDlg";

		/// <summary>
		/// Raised only from the catch block in UpdateProgress, with the prefixed method name and
		/// the full exception text.
		/// </summary>
		public event Action<string> OutError;
        /// <summary>
        /// Raised from btn_cancel_Click only after the user answers Yes. The dialog does not stop
        /// any work itself; it waits for a canceled, failed or finished step to arrive.
        /// </summary>
        public event Action OutCancelRequested;
        /// <summary>
        /// Set once the user confirms cancelling. Later clicks on the cancel button then return at
        /// once, so the confirmation question is not asked a second time.
        /// </summary>
        public bool isCanceled;

		/// <summary>
		/// Set by the BackupFailed and RestoreFailed step codes. Once it is true, UpdateProgress
		/// ignores every later call, including the status text, so the failed state stays on
		/// screen.
		/// </summary>
		private bool _backupOrRestoreFailed;
		/// <summary>
		/// True from Initialize until a finished, failed or canceled step arrives, or until
		/// UpdateProgress catches an exception. While it is true, progressDlg_FormClosing refuses
		/// to close the window and asks about cancelling instead.
		/// </summary>
		private bool _isRunning;
		/// <summary>
		/// Brought to the front when a run ends and enabled again when the dialog closes. It stays
		/// null until Initialize runs.
		/// </summary>
		private MainForm _mainForm;
		private enMode _mode;

		/// <summary>
		/// Builds only the designer controls. Initialize must still be called before any progress
		/// arrives.
		/// </summary>
		public progressDlg()
		{
			InitializeComponent();
		}

		/// <summary>
		/// a_mode picks which set of captions SetProgressCaptions writes.
		/// </summary>
		public void Initialize(MainForm a_mainForm, enMode a_mode)
		{
			_mainForm = a_mainForm;
			_mode = a_mode;
			_isRunning = true;
			SetProgressCaptions(_mode);
			// The hidden step icons get their windows here, on the window's thread. Progress arrives from worker threads,
			// and Mono makes a missing window on the calling thread, where later Invoke calls would wait for good.
			foreach (Control control in new Control[] { pb_step1, pb_step2, pb_step3, pb_step4, pb_step5, pb_step6 }) { IntPtr handle = control.Handle; }
		}

		/// <summary>
		/// Called from worker threads. Each UI change is sent to the window's thread with Invoke,
		/// which blocks the caller until that change has run. The step code is compared with the
		/// backup constants first and then with the restore constants, in one chain where the first
		/// match wins, whatever _mode is. A code that matches neither list only updates the status
		/// line.
		/// </summary>
		public void UpdateProgress(string a_status, int a_step)
		{
			try
			{
				// After a failure, the status text is dropped as well as the step.
				if (_backupOrRestoreFailed) return;

				// The single-argument string.Format treats braces in a_status as format items. A
				// status containing "{" or "}" therefore throws FormatException, which the catch
				// below handles.
				lbl_status_value.Invoke((Action)(() => lbl_status_value.Text = string.Format(a_status)));

				if (a_step == Consts.BackupProgressSteps.PrepareFiles) BackupPrepareFiles();
				else if (a_step == Consts.BackupProgressSteps.PrepareDatabase) BackupPrepareDatabase();
				else if (a_step == Consts.BackupProgressSteps.CopyDatabase) BackupCopyDatabase();
				else if (a_step == Consts.BackupProgressSteps.CopyFiles) BackupCopyFiles();
				else if (a_step == Consts.BackupProgressSteps.CreateZipArchive) BackupCreateZipArchive();
				else if (a_step == Consts.BackupProgressSteps.CleanFilessystem) BackupCleanFileSystem();
				else if (a_step == Consts.BackupProgressSteps.BackupFinished) BackupFinished();
				else if (a_step == Consts.BackupProgressSteps.BackupFailed)
				{
					// The flag is set before the display work runs, so later updates are ignored
					// even if BackupFailed throws.
					_backupOrRestoreFailed = true;
					BackupFailed();
				}
				else if (a_step == Consts.BackupProgressSteps.BackupCanceled) BackupCanceled();

				else if (a_step == Consts.RestoreProgressSteps.StopServices) RestoreStopServices();
				else if (a_step == Consts.RestoreProgressSteps.CheckArchive) RestoreCheckArchive();
				else if (a_step == Consts.RestoreProgressSteps.UnzipArchive) RestoreUnzipArchive();
				else if (a_step == Consts.RestoreProgressSteps.RestoreDatabase) RestoreRestoreDatabase();
				else if (a_step == Consts.RestoreProgressSteps.RestoreFiles) RestoreRestoreFiles();
				else if (a_step == Consts.RestoreProgressSteps.CleanFilessystem) RestoreCleanFilesystem();
				else if (a_step == Consts.RestoreProgressSteps.RestoreFinished) RestoreFinished();
				else if (a_step == Consts.RestoreProgressSteps.RestoreFailed)
				{
					// Set before RestoreFailed for the same reason as on the backup side.
					_backupOrRestoreFailed = true;
					RestoreFailed();
				}
				else if (a_step == Consts.RestoreProgressSteps.RestoreCanceled) RestoreCanceled();
			}
			catch (Exception f)
			{
				// An exception ends the running state, so the window can be closed. The button is
				// enabled again, because a cancel request may have disabled it.
				_isRunning = false;
				OutError($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {f}");

				this.Invoke((Action)(() => btn_cancel.Enabled = true));
				this.Invoke((Action)(() => _mainForm.BringToFront()));
			}
		}

		#region Restore

		/// <summary>
		/// First restore step. It sets steps 2 to 6 to regular and bolds step 1. It does not touch
		/// any icon or the bar, so the bar keeps its current value, which is 0 on a new dialog.
		/// </summary>
		private void RestoreStopServices()
		{
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Text = string.Format(ResX.Cap_ProgressStopServices)));
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Every later step follows the same pattern. The step being entered as number n checks off
		/// step n-1 and sets the bar to 16 × (n-1): 16, 32, 48, 64 and 80 for steps 2 to 6, then
		/// 100 when finished.
		/// </summary>
		private void RestoreCheckArchive()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			// The icon is the check image from the designer, unless SetImagesToFailed has already
			// replaced it.
			pb_step1.Invoke((Action)(() => pb_step1.Visible = true));
			// 16 on the ProgressBar's default range of 0 to 100, since the designer sets no
			// Minimum or Maximum.
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 16)));

			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Text = string.Format(ResX.Cap_ProgressCheckArchive)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Checks off step 2, sets the bar to 32 and bolds step 3.
		/// </summary>
		private void RestoreUnzipArchive()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step2.Invoke((Action)(() => pb_step2.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 32)));

			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Text = string.Format(ResX.Cap_ProgressUnzipArchive)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Checks off step 3, sets the bar to 48 and bolds step 4.
		/// </summary>
		private void RestoreRestoreDatabase()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step3.Invoke((Action)(() => pb_step3.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 48)));

			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Text = string.Format(ResX.Cap_ProgressRestoreDatabase)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Checks off step 4, sets the bar to 64 and bolds step 5.
		/// </summary>
		private void RestoreRestoreFiles()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step4.Invoke((Action)(() => pb_step4.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 64)));

			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Text = string.Format(ResX.Cap_ProgressRestoreFiles)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Checks off step 5, sets the bar to 80 and bolds the sixth and last step.
		/// </summary>
		private void RestoreCleanFilesystem()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step5.Invoke((Action)(() => pb_step5.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 80)));

			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Text = string.Format(ResX.Cap_ProgressCleanFileSystem)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Checks off the last step and fills the bar. It changes the button to the close caption,
		/// so the next click closes the window instead of asking about cancelling. Unlike
		/// BackupFinished, it leaves the dialog open.
		/// </summary>
		private void RestoreFinished()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step6.Invoke((Action)(() => pb_step6.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 100)));

			this.Invoke((Action)(() => _mainForm.BringToFront()));
			this.Invoke((Action)(() => btn_cancel.Text = ResX.Cap_btnCancelClose));

			// Cleared only after the UI updates, so a close attempt made before then is still
			// turned into a cancel question.
			_isRunning = false;
		}

		/// <summary>
		/// Switches the icons to the failed image and fills the bar. It enables the button with the
		/// close caption, because a cancel request may have disabled it.
		/// </summary>
		private void RestoreFailed()
		{
			// SetImagesToFailed changes the picture boxes directly, so it has to run on the
			// window's thread through Invoke.
			this.Invoke((Action)(() => SetImagesToFailed()));
			this.Invoke((Action)(() => btn_cancel.Text = ResX.Cap_btnCancelClose));
			this.Invoke((Action)(() => btn_cancel.Enabled = true));

			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 100)));
			this.Invoke((Action)(() => _mainForm.BringToFront()));

			_isRunning = false;
		}

		/// <summary>
		/// Shows the same result as RestoreFailed but leaves _backupOrRestoreFailed unset, so
		/// UpdateProgress still handles calls that arrive after it.
		/// </summary>
		private void RestoreCanceled()
		{
			this.Invoke((Action)(() => SetImagesToFailed()));
			this.Invoke((Action)(() => btn_cancel.Text = ResX.Cap_btnCancelClose));
			this.Invoke((Action)(() => btn_cancel.Enabled = true));

			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 100)));
			this.Invoke((Action)(() => _mainForm.BringToFront()));

			_isRunning = false;
		}

		#endregion Restore

		#region Backup

		/// <summary>
		/// First backup step. It does the same as RestoreStopServices, with the prepare-files
		/// caption on step 1.
		/// </summary>
		private void BackupPrepareFiles()
		{
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Text = string.Format(ResX.Cap_ProgressPrepareFiles)));
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Checks off step 1, sets the bar to 16 and bolds step 2.
		/// </summary>
		private void BackupPrepareDatabase()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step1.Invoke((Action)(() => pb_step1.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 16)));

			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Text = string.Format(ResX.Cap_ProgressPrepareDatabase)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Checks off step 2, sets the bar to 32 and bolds step 3.
		/// </summary>
		private void BackupCopyDatabase()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step2.Invoke((Action)(() => pb_step2.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 32)));

			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Text = string.Format(ResX.Cap_ProgressCopyDatabase)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Checks off step 3, sets the bar to 48 and bolds step 4.
		/// </summary>
		private void BackupCopyFiles()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step3.Invoke((Action)(() => pb_step3.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 48)));

			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Text = string.Format(ResX.Cap_ProgressCopyFiles)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Checks off step 4, sets the bar to 64 and bolds step 5.
		/// </summary>
		private void BackupCreateZipArchive()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step4.Invoke((Action)(() => pb_step4.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 64)));

			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Text = string.Format(ResX.Cap_ProgressCreateZipArchive)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Checks off step 5, sets the bar to 80 and bolds step 6.
		/// </summary>
		private void BackupCleanFileSystem()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step5.Invoke((Action)(() => pb_step5.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 80)));

			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Text = string.Format(ResX.Cap_ProgressCleanFileSystem)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Bold)));
		}

		/// <summary>
		/// Does the same as RestoreFinished, then closes the dialog itself.
		/// </summary>
		private void BackupFinished()
		{
			lbl_Step1_value.Invoke((Action)(() => lbl_Step1_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step2_value.Invoke((Action)(() => lbl_Step2_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step3_value.Invoke((Action)(() => lbl_Step3_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step4_value.Invoke((Action)(() => lbl_Step4_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step5_value.Invoke((Action)(() => lbl_Step5_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));
			lbl_Step6_value.Invoke((Action)(() => lbl_Step6_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8, System.Drawing.FontStyle.Regular)));

			pb_step6.Invoke((Action)(() => pb_step6.Visible = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 100)));

			this.Invoke((Action)(() => _mainForm.BringToFront()));
			this.Invoke((Action)(() => btn_cancel.Text = ResX.Cap_btnCancelClose));
			// Must be cleared before Close below. Otherwise progressDlg_FormClosing would cancel
			// the close and show the cancel question.
			_isRunning = false;

			// Sleeps on the calling worker thread, not the window's thread, so the full bar and
			// the last check stay visible for 200 ms before the window closes.
			Thread.Sleep(200);
			this.Invoke((Action)(() => Close()));
		}

		/// <summary>
		/// Unlike RestoreFailed and BackupCanceled, this leaves the button's Enabled state as it
		/// is.
		/// </summary>
		private void BackupFailed()
		{
			this.Invoke((Action)(() => SetImagesToFailed()));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 100)));
			this.Invoke((Action)(() => _mainForm.BringToFront()));
			this.Invoke((Action)(() => btn_cancel.Text = ResX.Cap_btnCancelClose));
			_isRunning = false;
		}

		/// <summary>
		/// Same display as RestoreCanceled. _backupOrRestoreFailed stays false here too.
		/// </summary>
		private void BackupCanceled()
		{
			this.Invoke((Action)(() => SetImagesToFailed()));
			this.Invoke((Action)(() => btn_cancel.Text = ResX.Cap_btnCancelClose));
			this.Invoke((Action)(() => btn_cancel.Enabled = true));
			pb_progress.Invoke((Action)(() => pb_progress.Value = Convert.ToInt32(0 + 100)));
			this.Invoke((Action)(() => _mainForm.BringToFront()));
			_isRunning = false;
		}

		#endregion Backup

		/// <summary>
		/// Replaces the image on all six icons but does not change their visibility. Only steps
		/// already checked off show the failed mark; hidden icons stay hidden.
		/// </summary>
		private void SetImagesToFailed()
		{
			pb_step1.Image = ResX.failed;
			pb_step2.Image = ResX.failed;
			pb_step3.Image = ResX.failed;
			pb_step4.Image = ResX.failed;
			pb_step5.Image = ResX.failed;
			pb_step6.Image = ResX.failed;
		}

		/// <summary>
		/// Called directly from Initialize, on the caller's thread, without Invoke. It hides all
		/// six icons so a reused dialog starts clean. Two separate if blocks handle the two modes;
		/// any other mode keeps the designer's texts and title.
		/// </summary>
		public void SetProgressCaptions(enMode a_mode)
		{
			pb_step1.Visible = false;
			pb_step2.Visible = false;
			pb_step3.Visible = false;
			pb_step4.Visible = false;
			pb_step5.Visible = false;
			pb_step6.Visible = false;

			// This text matters to btn_cancel_Click. Any text other than the close caption makes a
			// click ask about cancelling.
			btn_cancel.Text = ResX.Cap_btnCancel;

			if (a_mode == enMode.Backup)
			{
				this.Text = ResX.Cap_ProgressBackupIsRunning;
				lbl_Step1_value.Text = string.Format(ResX.Cap_ProgressPrepareFiles);
				lbl_Step2_value.Text = string.Format(ResX.Cap_ProgressPrepareDatabase);
				lbl_Step3_value.Text = string.Format(ResX.Cap_ProgressCopyDatabase);
				lbl_Step4_value.Text = string.Format(ResX.Cap_ProgressCopyFiles);
				lbl_Step5_value.Text = string.Format(ResX.Cap_ProgressCreateZipArchive);
				lbl_Step6_value.Text = string.Format(ResX.Cap_ProgressCleanFileSystem);
			}
			if (a_mode == enMode.Restore)
			{
				this.Text = ResX.Cap_ProgressRestoreIsRunning;
				lbl_Step1_value.Text = string.Format(ResX.Cap_ProgressStopServices);
				lbl_Step2_value.Text = string.Format(ResX.Cap_ProgressCheckArchive);
				lbl_Step3_value.Text = string.Format(ResX.Cap_ProgressUnzipArchive);
				lbl_Step4_value.Text = string.Format(ResX.Cap_ProgressRestoreDatabase);
				lbl_Step5_value.Text = string.Format(ResX.Cap_ProgressRestoreFiles);
				lbl_Step6_value.Text = string.Format(ResX.Cap_ProgressCleanFileSystem);
			}
		}

		/// <summary>
		/// Whether a click closes the window or asks about cancelling depends only on the button's
		/// current text, which the step handlers set.
		/// </summary>
		private void btn_cancel_Click(object sender, EventArgs e)
		{
			if (btn_cancel.Text.Equals(ResX.Cap_btnCancelClose))
			{
				Close();
			}
			else
			{
				// Keeps a second confirmation and a second OutCancelRequested from happening after
				// the first Yes.
				if (isCanceled) return;

				// Button2 makes No the default button, so pressing Enter on the question does not
				// cancel.
				if (MessageBox.Show(ResX.Cap_DoYouReallyWantToCancel, ResX.Cap_Warning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
				{
					// The button stays disabled with the canceling caption until a failed or
					// canceled step, or a caught exception, enables it again.
					this.btn_cancel.Text = ResX.Cap_Canceling;
					this.btn_cancel.Enabled = false;
					this.isCanceled = true;
                    this.OutCancelRequested();
                }
			}
		}

		#region Form

		/// <summary>
		/// While a run is active, closing the window is refused and handled like a click on the
		/// cancel button. After the run, the main form is enabled and brought forward.
		/// </summary>
		private void progressDlg_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (_isRunning) {
				e.Cancel = true;
				// The click handler does not read its EventArgs, so passing null is enough here.
				btn_cancel_Click(sender, null);
			}
			else {
				// This event runs on the window's thread, so Invoke here runs the action straight
				// away.
				this.Invoke((Action)(() => _mainForm.Enabled = true));
				this.Invoke((Action)(() => _mainForm.BringToFront()));
			}
		}

		#endregion Form
	}
}
