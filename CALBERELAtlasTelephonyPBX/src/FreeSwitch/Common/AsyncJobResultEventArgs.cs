using System;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Common
{
	/// <summary>
	/// EventArgs for async Jobs
	/// </summary>
	internal class AsyncJobResultEventArgs : EventArgs
	{
      /// <summary>
      /// Gets the id of the job.
      /// </summary>
      public Guid JobId { get; private set; }
      /// <summary>
      /// Gets the success of the callback. If it is false, ErrorMsg contains information around the failure.
      /// </summary>
      public bool Success { get; private set; }
      /// <summary>
      /// Gets the error message.
      /// </summary>
      public string ErrorMsg { get; private set; }

      /// <summary>
      /// Private constructor
      /// </summary>
      private AsyncJobResultEventArgs() { }

      /// <summary>
      /// Creator
      /// </summary>
      /// <param name="a_jobId">the jobs id</param>
      /// <param name="a_success">success of job</param>
      /// <param name="a_errorMsg">optional error message</param>
      public AsyncJobResultEventArgs(Guid a_jobId, bool a_success, string a_errorMsg = "")
      {
         JobId = a_jobId;
         Success = a_success;
         // ErrorMsg is never null. A null message becomes an empty string.
         ErrorMsg = a_errorMsg == null ? "" : a_errorMsg;
      }
   }
}
