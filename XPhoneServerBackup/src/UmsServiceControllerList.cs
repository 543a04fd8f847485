/*
 * Stops and starts a fixed set of Windows services, stopping them in one order and starting them
 * in exactly the reverse order. The constructor builds a controller for each listed name into two
 * lists, leaving out services that cannot be resolved. Stop walks the stop list, stops each
 * running service, waits up to two minutes, and returns false at the first service that is not
 * stopped. Start walks the start list and starts each stopped service with a ten-second wait,
 * ignoring errors. Count and the Is* checks use the start list.
 */
using System;
using System.Collections;
using System.ServiceProcess;

namespace XPhoneServerBackup
{
    public class UmsServiceControllerList
    {
        /// <summary>
        /// Stop and start each hold their own controller objects for the same services.
        /// </summary>
        private ArrayList m_listStop = new ArrayList();
        private ArrayList m_listStart = new ArrayList();

        private string[] m_umServiceNamesForStop = { "AtlasFax2Mail", "AtlasPhoneAccess", "AtlasVoicemailPlayer", "AtlasMail2Fax", "AtlasMail2Sms", "AtlasFax2Print", "AtlasSMTPReceiver", "AtlasSMTPSender", "AtlasMailServer" };
        /// <summary>
        /// The stop list reversed, so the last service stopped is the first one started.
        /// </summary>
        private string[] m_umServiceNamesForStart = { "AtlasMailServer", "AtlasSMTPSender", "AtlasSMTPReceiver", "AtlasFax2Print", "AtlasMail2Sms", "AtlasMail2Fax", "AtlasVoicemailPlayer", "AtlasPhoneAccess", "AtlasFax2Mail" };

        public UmsServiceControllerList()
        {
            bool bCapiDependentServicesFound = false;
            foreach (string sServiceName in m_umServiceNamesForStop)
            {
                try
                {
                    ServiceController sc = new ServiceController(sServiceName);
                    if (sc != null)
                    {
                        // Reading ServiceName throws for a service that is not installed, so it is
                        // skipped before it reaches the list.
                        string sActualServiceName = sc.ServiceName;
                        m_listStop.Add(sc);

                        if (!bCapiDependentServicesFound && IsCapiDependentService(sActualServiceName))
                            bCapiDependentServicesFound = true;
                    }
                }
                catch { }
            }

            foreach (string sServiceName in m_umServiceNamesForStart)
            {
                try
                {
                    ServiceController sc = new ServiceController(sServiceName);
                    if (sc != null)
                    {
                        string sActualServiceName = sc.ServiceName;
                        m_listStart.Add(sc);
                    }
                }
                catch { }
            }
        }

        public int Count
        {
            get
            {
                // Number of listed services found when the object was built.
                return m_listStart.Count;
            }
        }

        public bool IsAnyUmsServiceRunning()
        {
            foreach (ServiceController sc in m_listStart)
            {
                try
                {
                    // Refresh drops the cached status so the check sees the current state. A
                    // service whose query throws counts as not running.
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Running)
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Check whether a service is CAPI dependent.
        /// </summary>
        /// <param name="a_sServiceName">Service name</param>
        /// <returns>true: CAPI dependent service; false: service is not CAPI dependent</returns>
        private bool IsCapiDependentService(string a_sServiceName)
        {
            // Five of the nine listed services count as dependent; the rest are not.
            if (a_sServiceName == "AtlasVoicemailPlayer" ||
                a_sServiceName == "AtlasPhoneAccess" ||
                a_sServiceName == "AtlasMail2Sms" ||
                a_sServiceName == "AtlasMail2Fax" ||
                a_sServiceName == "AtlasFax2Mail")
                return true;
            return false;
        }

        /// <summary>
        /// Check whether all CAPI dependent services are stopped.
        /// </summary>
        /// <returns>true: All CAPI dependent services are stopped; false: At least one CAPI dependent service still runs</returns>
        private bool CapiDependentServicesStopped()
        {
            // Services whose status query throws are treated as stopped.
            foreach (ServiceController sc in m_listStart)
            {
                try
                {
                    if (!IsCapiDependentService(sc.ServiceName))
                        continue;
                    sc.Refresh();
                    if (!sc.Status.Equals(ServiceControllerStatus.Stopped))
                        return false;
                }
                catch { }
            }
            return true;
        }

        public bool IsAnyUmsServiceStopped()
        {
            foreach (ServiceController sc in m_listStart)
            {
                try
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Stopped)
                        return true;
                }
                catch { }
            }
            return false;
        }

        public bool Stop()
        {
            foreach (ServiceController sc in m_listStop)
            {
                try
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        // WaitForStatus throws on timeout, and the catch turns that into a false
                        // result.
                        TimeSpan timeout = new TimeSpan(0, 0, 2, 0);
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                    // Also fails for a service that is paused or still changing state. Services
                    // later in the list are left as they are.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                        return false;
                }
                catch { return false; }
            }
            return true;
        }

        public void Start()
        {
            bool bCapiDependentServicesRemainStopped = true;

            foreach (ServiceController sc in m_listStart)
            {
                try
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        if (!bCapiDependentServicesRemainStopped && IsCapiDependentService(sc.ServiceName))
                            continue;
                        
                        sc.Start();
                        // A start that does not reach Running in ten seconds throws. The catch
                        // ignores it and the loop goes on with the next service.
                        TimeSpan timeout = new TimeSpan(0, 0, 0, 10);
                        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                }
                catch { }
            }
        }
    }
}
