extern alias AtlasSrvExport;

using System;
using System.Threading.Tasks;
using AtlasSrvExport::CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// Class to add or change functionality to the <see cref="TaskCompletionSource{TResult}"/> type.
    /// </summary>
    internal static class ExtensionsTaskCompletionSource
    {
        /// <summary>
        /// Sets the exception of the task completion source to the specified <see cref="Exception"/>.
        /// </summary>
        /// <typeparam name="T">generic type of the <see cref="TaskCompletionSource{TResult}"/>.</typeparam>
        /// <param name="a_completionSource">the <see cref="TaskCompletionSource{TResult}"/>.</param>
        /// <param name="a_exception">the exception to be set for the completion source.</param>
        public static void SetExceptionSafe<T>(this TaskCompletionSource<T> a_completionSource, Exception a_exception)
        {
            try
            {
                // SetException throws when the task has already completed; that is logged instead,
                // so the first completion wins.
                a_completionSource.SetException(a_exception);
            }
            catch (Exception ex)
            {
                Log.Common.ERROR(ex);
            }
        }

        /// <summary>
        /// Sets the result of the task completion source to the specified result value.
        /// </summary>
        /// <typeparam name="T">generic type of the <see cref="TaskCompletionSource{TResult}"/> and specified result value.</typeparam>
        /// <param name="a_completionSource">the <see cref="TaskCompletionSource{TResult}"/>.</param>
        /// <param name="a_result">the result of the task completion source.</param>
        public static void SetResultSafe<T>(this TaskCompletionSource<T> a_completionSource, T a_result)
        {
            try
            {
                // SetResult throws when the task has already completed; that is logged instead, so
                // the first completion wins.
                a_completionSource.SetResult(a_result);
            }
            catch (Exception ex)
            {
                Log.Common.ERROR(ex);
            }
        }
    }
}
