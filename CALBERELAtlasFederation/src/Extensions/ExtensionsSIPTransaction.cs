using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// Class to add or change functionality to the <see cref="SIPTransaction"/> type.
    /// </summary>
    internal static class ExtensionsSIPTransaction
    {
        /// <returns>whether the transaction is confirmed or not.</returns>
        public static bool IsConfirmed(this SIPTransaction a_transation)
        {
            // Compares the state only; no transition is done here.
            return a_transation.TransactionState == SIPTransactionStatesEnum.Confirmed;
        }

        /// <returns>whether the transaction is completed or not.</returns>
        public static bool IsCompleted(this SIPTransaction a_transaction)
        {
            return a_transaction.TransactionState == SIPTransactionStatesEnum.Completed;
        }

        /// <returns>whether the transaction is trying or not.</returns>
        public static bool IsTrying(this SIPTransaction a_transaction)
        {
            return a_transaction.TransactionState == SIPTransactionStatesEnum.Trying;
        }
    }
}
