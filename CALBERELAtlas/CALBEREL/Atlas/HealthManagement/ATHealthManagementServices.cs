using System;

namespace CALBEREL.Atlas.HealthManagement
{
    public class ATHealthManager
    {
        /// <summary>Time of day of the daily checks and clean-ups (only hour and minute count).</summary>
        public DateTime ScheduledCleanUpTime { get; set; } = DateTime.Today.AddHours(3);
    }

    public static class ATHealthManagementServices
    {
        private static readonly ATHealthManager s_manager = new ATHealthManager();

        public static ATHealthManager GetHealthManager() => s_manager;
    }
}
