/*
 * Runs a standalone connectivity check against a BroadSoft server on its own short-lived
 * connection, then reports success, the last error and whether authentication was refused.
 */
using System;
using System.Linq;
using System.Threading.Tasks;


using CALBEREL.Atlas.Telephony.PBX.Broadsoft;

namespace CALBEREL.Atlas.Telephony.PBX
{
	public sealed partial class BroadsoftPbx
	{
		/// <param name="a_pbx"></param>
		/// <param name="a_proxy"></param>
		/// <param name="a_connectionType"></param>
		/// <returns></returns>
		public static async Task<(bool success, Exception lastError, bool? isAuthenticationFailed)> BSConnectionTestAsync(
			(string Host, int Port, string Username, string Password) a_pbx,
			(string Host, int Port, string Username, string Password)? a_proxy = null,
			string a_connectionType = null)
        {
            try
            {
                // A null type falls back to https, not the instance default of http; an unknown
                // name throws and becomes a failed result below.
                a_connectionType ??= nameof(BSConnectionType.https);
			    if (!Enum.TryParse<BSConnectionType>(a_connectionType, out var bstype))
				    throw new ArgumentOutOfRangeException(nameof(a_connectionType));

                using var connection = new BSConnection(new XMLCoding(null), null);
                // No URI prefix or local address, paging max 30 and connection limit 10, matching
                // the instance property defaults.
                var (success, lastError) = await connection.ConnectAsync(
                    bstype,
                    (
                        Host: a_pbx.Host, 
                        Port: a_pbx.Port,
                        new BSAuthentication(a_pbx.Username, a_pbx.Password),
                        BSConnectionFlags.Empty),
                        a_proxy,
                        null,
                        null,
                        30,
                        10
				    ).ConfigureAwait(false); 

                // Null when there is no error; otherwise true only if the error's Data holds an
                // "Unauthorized" key, the same marker Start checks.
                return (success, lastError, lastError?.Data?.Contains("Unauthorized"));
			}
            catch (Exception ex)
            {
                // Every exception is returned, not thrown; authentication status is then unknown.
                return (false, ex, null);
            }
        }
		// BSConnectionTestAsync.
	}
}
