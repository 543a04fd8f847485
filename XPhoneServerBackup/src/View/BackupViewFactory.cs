/*
 * Supplies the application's view as a new MainForm behind IBackupView.
 */
using XPhoneServerBackup.contracts;

namespace XPhoneServerBackup.View
{
    public static class BackupViewFactory
    {
        public static IBackupView Create()
        {
            return new MainForm();
        }
    }
}
