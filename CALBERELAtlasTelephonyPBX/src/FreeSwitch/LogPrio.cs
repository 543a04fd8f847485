/*
 * Log priority levels, ordered from Debug (0) up to Error (3).
 */
namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
   internal enum LogPrio
   {
      Debug,
      Info,
      Warning,
      Error
   }
}
