using System;
using System.Threading;
using System.Net.Sockets;
using System.Xml.Serialization;

using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>
    /// Async Result.
    /// </summary>
    abstract class AsyncXCCResult : IAsyncResult
    {
        #region States
        /// <summary>
        /// Indicates that a sent message is pending.
        /// </summary>
        private const Int32 StatePending = 0;

        /// <summary>
        /// Indicates that a sent message has completed synchronously.
        /// </summary>
        private const Int32 StateCompletedSynchronously = 1;

        /// <summary>
        /// Indicates that a sent message has completed asynchronously.
        /// </summary>
        private const Int32 StateCompletedAsynchronously = 2;

        #endregion

        #region Variables

        /// <summary>
        /// Defines the asynchronous callback reference.
        /// </summary>
        private readonly AsyncCallback m_AsyncCallback;

        /// <summary>
        /// Defines the asynchronous state.
        /// </summary>
        private readonly Object m_AsyncState;

        /// <summary>
        /// Defines the manual reset event.
        /// </summary>
        private ManualResetEvent m_AsyncWaitHandle;

        /// <summary>
        /// Defines the exception.
        /// </summary>
        private Exception m_Exception;

        /// <summary>
        /// Defins the complete state.
        /// </summary>
        private Int32 m_CompleteState;

        private Object m_Owner;

        #endregion

        #region Properties
        /// <summary>
        /// Get the ID.
        /// </summary>
        public Guid ID { get; private set; }
        #endregion

        #region Constructors        
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="a_owner">To be used for checking begin and end use the same object.</param>
        /// <param name="a_callBack"></param>
        /// <param name="a_state"></param>
        public AsyncXCCResult(object a_owner, AsyncCallback a_callBack, Object a_state)
        {
            m_Owner = a_owner;
            m_AsyncCallback = a_callBack;
            m_AsyncState = a_state;
        }
        #endregion

        #region Async Methods
        /// <summary>
        /// Make Callback.
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="result"></param>
        protected virtual void MakeCallback(AsyncCallback callback, AsyncXCCResult result)
        {
            // A null callback is allowed and simply skipped. The method is virtual so a subclass
            // can change how or where the callback runs.
            if (callback != null)
                callback(result);
        }

        /// <summary>
        /// Set the Asynchronous is completed by setting the event.
        /// </summary>
        /// <param name="a_exception">Something went wrong / Sends an exception.</param>
        /// <param name="a_completedSynchronously"></param>
        /// <returns></returns>
        protected Boolean Complete(Exception a_exception, Boolean a_completedSynchronously)
        {
            Boolean completed = false;

            // Interlocked.Exchange makes completion first-wins. Only the call that finds
            // StatePending runs the steps below and returns true. Any later call returns false.
            Int32 previousState = Interlocked.Exchange(
                ref m_CompleteState,
                a_completedSynchronously ? StateCompletedSynchronously : StateCompletedAsynchronously);
            if (previousState == StatePending)
            {
                // IMPORTANT AREA
                // This method calls several functions with broad comsequences.
                m_Exception = a_exception;

                // The exception is stored before Completing runs and before any waiter or callback
                // is released, so all of them see it.
                this.Completing(a_exception, a_completedSynchronously);

                // The handle exists only if AsyncWaitHandle was read earlier. Otherwise the getter
                // later creates it already signalled, because IsCompleted is now true.
                if (m_AsyncWaitHandle != null)
                    m_AsyncWaitHandle.Set();

                // The callback runs on the thread that called Complete, after waiters are
                // released.
                this.MakeCallback(m_AsyncCallback, this);

                // If Completing or the callback throws, this step is skipped and the exception
                // reaches the caller of Complete. The state still counts as completed.
                this.Completed(a_exception, a_completedSynchronously);

                completed = true;
            }
            return completed;
        }

        /// <summary>
        /// To be used for checking begin and end use the same object.
        /// </summary>
        /// <param name="a_owner"></param>
        /// <param name="a_ID"></param>
        private void CheckUsage(Object a_owner, Guid a_ID)
        {
            // != on two Object values compares references, so End must pass the very instance
            // given to the constructor as owner.
            if (a_owner != m_Owner)
                // Wrong instance was used.
                throw new InvalidOperationException("End was called on a different object than Begin.");

            if (this.ID == null)
                // EndSend/EndReceive or Begin/EndInitiate was called more than once.
                throw new InvalidOperationException("End was called multiple times for this operation.");

            if (!ID.Equals(a_ID))
                // The wrong type was used on Begin/End.
                throw new ArgumentException("End operation type was different than Begin.");

            this.ID = Guid.Empty;
        }
        #endregion

        #region Interface Implementations
        #region IAsyncResult

        /// <summary>
        /// Gets an async state.
        /// </summary>
        public Object AsyncState
        {
            get { return m_AsyncState; }
        }

        /// <summary>
        /// Gets a Boolean value that indicates whether the asynchronous sent message has completed synchronously.
        /// </summary>
        public Boolean CompletedSynchronously
        {
            // VolatileRead lets another thread see the state written by Interlocked.Exchange in
            // Complete.
            get { return Thread.VolatileRead(ref m_CompleteState) == StateCompletedSynchronously; }
        }


        /// <summary>
        /// Gets a WaitHandle that is used to wait for an asynchronous sent message to complete.
        /// </summary>
        public WaitHandle AsyncWaitHandle
        {
            get
            {
                // No Async Wait Handle created yet ?
                if (this.m_AsyncWaitHandle == null)
                {
                    // Yes...but need to Make sure if it is still not completed.

                    Boolean done = this.IsCompleted;
                    // The event is created lazily and starts signalled if the operation is already
                    // complete. CompareExchange installs it only if no other thread did first, and
                    // the loser closes its own event. If completion happened after done was read,
                    // Complete may have found no handle and skipped Set, so the getter sets it
                    // here.
                    ManualResetEvent mre = new ManualResetEvent(done);

                    // To avoid that Wait Handle is created by another thread while being created ( CPU yield for other communication may start )
                    if (Interlocked.CompareExchange(ref this.m_AsyncWaitHandle, mre, null) != null)
                    {
                        // Another thread created this object's event; dispose the event we just created
                        mre.Close();
                    }
                    else if (!done && this.IsCompleted)
                    {
                        // Another Thread yield while this properthy was created and complete before it was complete.
                        m_AsyncWaitHandle.Set();
                    }
                }
                return m_AsyncWaitHandle;
            }
        }

        /// <summary>
        /// Gets a Boolean value that indicates whether the asynchronous sent message has completed.
        /// </summary>
        public Boolean IsCompleted
        {
            // Either completed state counts as complete, whether synchronous or asynchronous.
            get { return Thread.VolatileRead(ref m_CompleteState) != StatePending; }
        }
        #endregion
        #endregion

        #region Abstract Methods
        #region IAsyncResult
        /// <summary>
        /// Begins an operation.
        /// </summary>
        /// <param name="a_type"></param>
        /// <param name="a_obj"></param>
        public abstract void Begin(String a_type, Object a_obj);

        /// <summary>
        /// Ends an operation.
        /// </summary>
        /// <param name="a_asyncRes"></param>
        public abstract void End(IAsyncResult a_asyncRes);


        /// <summary>
        /// Called by IAsyncResult to signal that an operation is completing.
        /// </summary>
        /// <param name="a_exception"></param>
        /// <param name="a_completedSynchronously"></param>
        protected abstract void Completing(Exception a_exception, Boolean a_completedSynchronously);

        /// <summary>
        /// Called by IAsyncResult to signal that an operation has Completed.
        /// </summary>
        /// <param name="a_exception"></param>
        /// <param name="a_completedSynchronously"></param>
        protected abstract void Completed(Exception a_exception, Boolean a_completedSynchronously);
        #endregion
        #endregion
    }
}
