/*
 * Hands out a new BackupModel, typed as the IBackupModel contract, on each Create call.
 */
using XPhoneServerBackup.contracts;

namespace XPhoneServerBackup.Model
{
    public static class BackupModelFactory
    {
        public static IBackupModel Create()
        {
            return new BackupModel();
        }

    }
}
