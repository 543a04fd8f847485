using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.SipB2Bua.Events;

namespace CALBEREL.Atlas.SipB2Bua
{
	/// <summary>
	/// Class providing basic functionalities such as OnCommon event/Eventhandling
	/// </summary>
	public class B2BuaCommons
	{
		/// <summary>
		/// Signature shared by the OnCommon event and the per-call callbacks passed to
		/// FireCommonEvent.
		/// </summary>
		public delegate void DelegateB2BuaEvent(B2BuaEventArgs a_evt);

		protected TaskScheduler m_commonScheduler;

		/// <summary>
		/// Common event for GenerateSipServerEventArgs or DeleteSipServerEventArgs
		/// </summary>
		public event DelegateB2BuaEvent OnCommon;


		/// <summary>
		/// Upstreams event, using Task with ommon asynchronous queue
		/// action may be used instead of default
		/// </summary>
		/// <param name="a_evt"></param>
		/// <param name="a_action"></param>
		protected void FireCommonEvent(B2BuaEventArgs a_evt, System.Action<B2BuaEventArgs> a_action = null)
		{
			// With no scheduler set, nothing is delivered at all, not even to a supplied action;
			// SipB2Bua sets it in its constructor.
			if (m_commonScheduler == null) { return; }

			try
			{
				// A supplied action runs synchronously on the calling thread and replaces
				// OnCommon; subscribers are not told.
				if (a_action != null) { a_action(a_evt); }
				else
				{
					if (OnCommon != null)
					{
						// Queued on the common scheduler so subscribers run one at a time, off the
						// caller's thread.
						Task.Factory.StartNew
						(() =>
						{
							OnCommon(a_evt);
						},
						CancellationToken.None,
						TaskCreationOptions.DenyChildAttach,
						m_commonScheduler);
					}
				}
			}
			catch { }
		}
	}
}
