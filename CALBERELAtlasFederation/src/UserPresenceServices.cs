/*
 * Looks up presence status data from a user presence service created on first use. It caches the
 * appointment status list and the standard status GUIDs after the first successful fetch. Most
 * GUIDs come straight from the service, while do-not-disturb and pause are found by searching the
 * status list for a flag, and the unavailable GUID is a fixed value. StatusNameForLog turns any of
 * these into a readable name.
 */
using System;
using System.Linq;

using CALBEREL.Atlas.ATData.AtlasJson;
using CALBEREL.Atlas.SDK.CltData.Desktop;
using CALBEREL.Atlas.UserPresence;
using CALBEREL.AtPhone.SDK.CltCommon.Bl;

namespace CALBEREL.Atlas.Federation
{
  internal static class UserPresenceServices
  {
    static IAUPUserPresenceServices Services
    {
      // Created on first access and then reused for every later lookup.
      get { return s_userPresenceServices ?? (s_userPresenceServices = new AUPUserPresenceServices()); }
    }

    /// <summary>
    /// Fetched from the service on first access, then reused as the same collection.
    /// </summary>
    static AUPAppointmentStatusCollection AppointmentStatusList => s_statusList ?? (s_statusList = Services.AppointmentStatusList);

    /// <summary>
    /// Returns the first status sharing at least one bit with a_flags, or null if none does or the
    /// list is empty.
    /// </summary>
    static AUPAppointmentStatus FindStatus(AUPStatusFlags a_flags)
    {
      return AppointmentStatusList.Cast<AUPAppointmentStatus>().FirstOrDefault(
        status => (status.Flags & a_flags) != 0);
    }

    /// <summary>
    /// Returns null when no status carries that GUID, whereas GetStatusIcon falls back to the
    /// generic icon.
    /// </summary>
    public static AUPAppointmentStatus FindStatus(ATGuid a_statusGuid)
    {
      return AppointmentStatusList.Cast<AUPAppointmentStatus>().FirstOrDefault(status => status.StatusGuid == a_statusGuid);
    }

    internal static AUPStatusIcon GetStatusIcon(ATGuid a_statusGuid)
    {
      foreach (AUPAppointmentStatus status in AppointmentStatusList)
      {
        if (status.StatusGuid == a_statusGuid)
        {
          return status.Icon;
        }
      }

      return AUPStatusIcon.Generic;
    }

    #region PRESENCE STATUS GUIDS

    public static ATGuid StdSignedOffStatusGuid
    {
      get
      {
        // An empty value marks the cache as unfilled, so if the service returns an empty value it
        // is asked again on the next read.
        if (s_stdSignedOffStatusGuid.IsEmptyGuid)
        {
          s_stdSignedOffStatusGuid = Services.StdSignedOffStatusGuid;
        }

        return s_stdSignedOffStatusGuid;
      }
    }

    public static ATGuid StdUnavailableOffStatusGuid
    {
      get
      {
        // A fixed GUID, never fetched from the service.
        return s_stdUnavailableStatusGuid;
      }
    }

    public static ATGuid StdAwayStatusGuid
    {
      get
      {
        if (s_stdAwayStatusGuid.IsEmptyGuid)
        {
          s_stdAwayStatusGuid = Services.StdAwayStatusGuid;
        }

        return s_stdAwayStatusGuid;
      }
    }

    public static ATGuid StdSignedOnStatusGuid
    {
      get
      {
        if (s_stdSignedOnStatusGuid.IsEmptyGuid)
        {
          s_stdSignedOnStatusGuid = Services.StdSignedOnStatusGuid;
        }

        return s_stdSignedOnStatusGuid;
      }
    }

    public static ATGuid StdBookedStatusGuid
    {
      get
      {
        if (s_stdBookedStatusGuid.IsEmptyGuid)
        {
          s_stdBookedStatusGuid = Services.StdBookedStatusGuid;
        }

        return s_stdBookedStatusGuid;
      }
    }

    public static ATGuid StdDontDisturbStatusGuid
    {
      get
      {
        if (s_stdDontDisturbStatusGuid.IsEmptyGuid)
        {
          // If no status carries the do-not-disturb flag, the field stays empty and the list is
          // searched again on every read.
          AUPAppointmentStatus dontDisturbStatus = FindStatus(AUPStatusFlags.StatusDoNotDisturb);
          if (null != dontDisturbStatus)
          {
            s_stdDontDisturbStatusGuid = dontDisturbStatus.StatusGuid;
          }
        }

        return s_stdDontDisturbStatusGuid;
      }
    }

    public static ATGuid StdPauseStatusGuid
    {
      get
      {
        if (s_stdPauseStatusGuid.IsEmptyGuid)
        {
          AUPAppointmentStatus pauseStatus = FindStatus(AUPStatusFlags.StatusPause);
          if (null != pauseStatus)
          {
            s_stdPauseStatusGuid = pauseStatus.StatusGuid;
          }
        }

        return s_stdPauseStatusGuid;
      }
    }

    /// <summary>
    /// Get a loggable name for a status
    /// </summary>
    public static string StatusNameForLog(ATGuid? a_status)
    {
      // Each comparison reads a property, so logging one status fetches every standard GUID not
      // yet cached. The first match wins, so a GUID shared by two properties gets the earlier
      // name; a null input fails every lifted comparison and ends at "<null>".
      return a_status == StdSignedOffStatusGuid ? "StdSignedOff" :
        a_status == StdSignedOnStatusGuid ? "StdSignedOn" :
        a_status == StdAwayStatusGuid ? "StdAway" :
        a_status == StdBookedStatusGuid ? "StdBooked" :
        a_status == StdPauseStatusGuid ? "StdPause" :
        a_status == StdDontDisturbStatusGuid ? "StdDontDisturb" :
        a_status == StdUnavailableOffStatusGuid ? "StdUnavailableOff" :
        a_status == null ? "<null>" : a_status.Value.ToString();
    }

    #endregion PRESENCE STATUS GUIDS
    #region FIELDS

    static IAUPUserPresenceServices s_userPresenceServices = null;
    static AUPAppointmentStatusCollection s_statusList = null;

    static ATGuid s_stdSignedOffStatusGuid = ATGuid.Empty;
    static readonly ATGuid s_stdUnavailableStatusGuid = new ATGuid("90BEA38B-A1A5-493A-B086-E50A0F27A9AF");
    static ATGuid s_stdAwayStatusGuid = ATGuid.Empty;
    static ATGuid s_stdSignedOnStatusGuid = ATGuid.Empty;
    static ATGuid s_stdBookedStatusGuid = ATGuid.Empty;
    static ATGuid s_stdDontDisturbStatusGuid = ATGuid.Empty;
    static ATGuid s_stdPauseStatusGuid = ATGuid.Empty;

    #endregion
  }
}
