/*
 * Carries a remote IP endpoint and its SIPSorcery connection state to handlers of the
 * connection-state delegate; only the constructor sets both values.
 */
using System.Net;
using SIPSorcery.Net;

namespace CALBEREL.Atlas.SipB2Bua.Events
{
	public class ConnectionStateEventArgs
	{
		public IPEndPoint RemoteEndPoint { get; private set; }
		public ConnectionState ConnectionState { get; private set; }

		public ConnectionStateEventArgs(IPEndPoint a_remoteEndPoint, ConnectionState a_connectionState)
		{
			RemoteEndPoint = a_remoteEndPoint;
			ConnectionState = a_connectionState;
		}
	}
}
