using System;
using System.Collections.Generic;
using System.Linq;

// The pbx, line and call members the FreeSWITCH gateway plug-in (003) calls in the form it calls them.
namespace CALBEREL.Atlas.Telephony.PBX
{
    public abstract partial class Line
    {
        private readonly Dictionary<string, DateTime> m_asyncRequests = new Dictionary<string, DateTime>();

        public void FireOnPhoneState(enumPhoneStates a_state, string a_data = null)
        {
            if (StateObject.PhoneState == a_state)
                return;
            StateObject.PhoneState = a_state;
            Trace.TRACE_Information(() => "PhoneState=" + a_state);
        }

        public void FireOnSuccess(IEnumerable<Guid> a_guids, string a_async)
            => FireOnSuccess(a_async, a_guids?.FirstOrDefault());

        public void FireOnCallNewFailed(IEnumerable<Guid> a_guids, enumTelErrors a_error, string a_message = null, string a_async = null)
        {
            foreach (var guid in a_guids ?? Enumerable.Empty<Guid>())
                FireOnCallNewFailed(guid, a_error, a_message, a_async);
        }

        /// <summary>Notes the start of an asynchronous request (its handle and job) for the trace.</summary>
        protected void TrackAsyncRequestBegin(string a_async, string a_job)
        {
            if (string.IsNullOrEmpty(a_async))
                return;
            lock (m_asyncRequests) m_asyncRequests[a_async] = DateTime.UtcNow;
            Trace.TRACE_Information(() => $"{a_job} async={a_async}");
        }

        protected void AdaptFeatureForwardFlags(ref enumFeatureForwardFlags a_value) => a_value = Mask("MaskFeatureForwardFlags", a_value);

        /// <summary>The line's call state (e.g. Idle: no calls) reported by its phone: the line stays as open as it is.</summary>
        public bool FireOnLineState(enumLineStates a_state, bool q_bFromEvent) => FireOnLineState(a_state | (StateObject.State & enumLineStates.AccessEnabled));

        public void FireOnLineFeature(enumFeatures a_type, enumFeatureStates a_state, object a_data)
            => FireOnLineFeature(a_type, a_state, a_data?.ToString());

        public T FindCall<T>(Guid a_guid) where T : class, ICall => FindCall(a_guid) as T;

        /// <summary>The matching calls; a_withIdle false leaves out idle calls, a_withUninitialized false the calls not yet initialized.</summary>
        public List<T> FindManyCalls<T>(Func<T, bool> a_filter, bool a_withIdle, bool a_withUninitialized, ICall except = null) where T : class, ICall
            => FindManyCalls<T>(c => (a_withIdle || c.State != enumCallStates.Idle)
                && (a_withUninitialized || (c as BaseCall)?.IsInitialized != false) && a_filter(c), except);

    }

    public abstract partial class BaseCall
    {
        protected void FireOnCallNumber(enumCallNumbers a_type, string a_number, enumCallStateFlags a_flags)
            => FireOnCallNumber(a_type, a_number, null, a_flags);

        /// <summary>The call's state as an object (State, Flags).</summary>
        public BaseCall CallState => this;

        /// <summary>The further flags, as last reported with CI_FLAGS2_DATA or CI_CALLSTATEFLAGS2.</summary>
        public enumCallStateFlags2 Flags2
        {
            get
            {
                lock (m_infos)
                {
                    object v;
                    if (m_infos.TryGetValue(enumCallInfo.CI_FLAGS2_DATA, out v) || m_infos.TryGetValue(enumCallInfo.CI_CALLSTATEFLAGS2, out v))
                        return (enumCallStateFlags2)Convert.ToInt64(v);
                    return enumCallStateFlags2.None;
                }
            }
        }
    }
}
