using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;

namespace CALBEREL.Atlas.Security
{
    /// <summary>The identity a call runs under: a stack per logical call, with the system identity pushed for server work.</summary>
    public static class ATAuthenticationServices
    {
        private const string SlotName = "CALBEREL.Atlas.Security.Tokens";

        public static void PushSystemToken() => Push(ATServices.UserXSSystemGuid);

        public static void Push(ATGuid a_user)
        {
            var stack = new List<ATGuid>(Tokens) { a_user };
            CallContext.LogicalSetData(SlotName, stack.ToArray());
        }

        public static void PopAuthenticationToken()
        {
            ATGuid[] tokens = Tokens;
            if (tokens.Length == 0) { throw new InvalidOperationException("No authentication token to pop"); }
            CallContext.LogicalSetData(SlotName, tokens.Length == 1 ? null : tokens.Take(tokens.Length - 1).ToArray());
        }

        /// <summary>The identity on top of the stack; <see cref="ATGuid.Empty"/> when none.</summary>
        public static ATGuid Current => Tokens.Length == 0 ? ATGuid.Empty : Tokens[Tokens.Length - 1];

        internal static ATGuid[] Tokens => CallContext.LogicalGetData(SlotName) as ATGuid[] ?? new ATGuid[0];

        internal static void Clear() => CallContext.FreeNamedDataSlot(SlotName);
    }

    public static class AuthenticationCallContext
    {
        /// <summary>Drops the identities of the current logical call.</summary>
        public static void DeleteContext() => ATAuthenticationServices.Clear();
    }
}
