using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public static class PbxStateExtensions
    {
        public static bool IsInservice(this Pbx.PbxState a_state) => (a_state & Pbx.PbxState.Inservice) == Pbx.PbxState.Inservice;
    }
}

namespace CALBEREL.Atlas.Telephony.PBX.Extensions
{
    /// <summary>Helpers the plug-ins use on objects, events, states and flags.</summary>
    public static class TelExtensions
    {
        #region objects and events
        /// <summary>Disposes the object if it is disposable; a failure is only logged.</summary>
        public static void SafeDispose(this object a_obj)
        {
            try { (a_obj as IDisposable)?.Dispose(); }
            catch (Exception ex) { Debug.WriteLine(ex); }
        }

        public static void SafeDisposeAll<T>(this IEnumerable<T> a_objs)
        {
            if (a_objs == null)
                return;
            foreach (var o in a_objs)
                o.SafeDispose();
        }

        /// <summary>Lets a task run on; its failure is observed, not thrown.</summary>
        public static void Forget(this System.Threading.Tasks.Task a_task)
        {
            a_task?.ContinueWith(t => { var _ = t.Exception; }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>A wrapper that disposes a_obj at most once, however often it is disposed.</summary>
        public static IDisposable SafeDisposeOnce(this IDisposable a_obj) => new DisposeOnce(a_obj);

        private sealed class DisposeOnce : IDisposable
        {
            private IDisposable m_obj;
            public DisposeOnce(IDisposable a_obj) { m_obj = a_obj; }
            public void Dispose() => Interlocked.Exchange(ref m_obj, null).SafeDispose();
        }

        public static string ClassName(this object a_obj) => a_obj?.GetType().Name;

        /// <summary>Calls each handler; one that throws does not stop the others.</summary>
        public static void SafeInvoke<T>(this EventHandler<T> a_handler, object a_sender, T a_args)
        {
            if (a_handler == null)
                return;
            foreach (EventHandler<T> h in a_handler.GetInvocationList())
            {
                try { h(a_sender, a_args); }
                catch (Exception ex) { Debug.WriteLine(ex); }
            }
        }

        /// <summary>As SafeInvoke; the arguments are only built if there is a handler.</summary>
        public static void SafeInvoke<T>(this EventHandler<T> a_handler, object a_sender, Func<T> a_args)
        {
            if (a_handler == null)
                return;
            a_handler.SafeInvoke(a_sender, a_args());
        }
        #endregion

        #region pbx and line states
        /// <summary>A line state with a connected call.</summary>
        public static bool IsConnectedState(this enumLineStates a_state) => (a_state & enumLineStates.Active) != 0;

        /// <summary>A line with a call in conference (master or child).</summary>
        public static bool IsConferenceState(this Line a_line) => a_line != null && a_line.SnapshotCalls.Any(c => c.Flags.IsConferenceState());
        #endregion

        #region call flags
        public static bool HasAllFlags(this enumCallStateFlags a_flags, enumCallStateFlags a_test) => (a_flags & a_test) == a_test;
        public static bool HasAnyFlag(this enumCallStateFlags a_flags, enumCallStateFlags a_test) => (a_flags & a_test) != 0;

        public static enumCallStateFlags AddFlags(this enumCallStateFlags a_flags, enumCallStateFlags? a_add, enumCallStates? a_state = null) => a_flags | a_add.GetValueOrDefault();

        public static enumCallStateFlags RemoveFlags(this enumCallStateFlags a_flags, enumCallStateFlags a_remove, enumCallStates? a_state = null) => a_flags & ~a_remove;

        /// <summary>Replaces the bits of a_mask by those of a_new; null a_new keeps the flags.</summary>
        public static enumCallStateFlags EditFlags(this enumCallStateFlags a_flags, enumCallStateFlags? a_new, enumCallStateFlags a_mask, enumCallStates? a_state = null)
            => a_new.HasValue ? (a_flags & ~a_mask) | (a_new.Value & a_mask) : a_flags;

        public static bool IsConferenceState(this enumCallStateFlags a_flags) => (a_flags & (enumCallStateFlags.Conference | enumCallStateFlags.ConferenceChild)) != 0;
        public static bool IsConferenceMasterState(this enumCallStateFlags a_flags) => (a_flags & enumCallStateFlags.Conference) != 0;
        #endregion

        #region call states
        /// <summary>A state a consulted (held) call is in.</summary>
        public static bool IsConsultedState(this enumCallStates a_state) => a_state == enumCallStates.OnHold;

        /// <summary>A state a consultation call is in while the consulted call is held.</summary>
        public static bool IsConsultationState(this enumCallStates a_state)
            => (a_state & (enumCallStates.Collecting | enumCallStates.Dialing | enumCallStates.Connected | enumCallStates.OnHookError)) != 0;

        public static bool IsConferenceState(this ICall a_call) => a_call != null && a_call.Flags.IsConferenceState();
        public static bool IsConfChildState(this ICall a_call) => a_call != null && (a_call.Flags & enumCallStateFlags.ConferenceChild) != 0;
        /// <summary>The held call of a consultation (flag Transfer).</summary>
        public static bool IsConsultedState(this ICall a_call) => a_call != null && a_call.State.IsConsultedState() && (a_call.Flags & enumCallStateFlags.Transfer) != 0;
        /// <summary>The new call of a consultation (flag Consult).</summary>
        public static bool IsConsultationState(this ICall a_call) => a_call != null && (a_call.Flags & enumCallStateFlags.Consult) != 0 && a_call.State != enumCallStates.Idle;
        public static bool IsConnectedConsultationState(this ICall a_call) => a_call.IsConsultationState() && a_call.State == enumCallStates.Connected;
        #endregion
    }
}
