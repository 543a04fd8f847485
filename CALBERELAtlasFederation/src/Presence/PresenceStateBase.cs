using System;

using CALBEREL.Atlas.Federation.Extensions;

using CALBEREL.Atlas.Visualization.Config;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Resource;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Presence
{
    /// <summary>
    /// The default behaviour for every presence state. Lifecycle calls that a state does not allow
    /// throw InvalidOperationException, while events are logged and ignored, so each state
    /// overrides only the transitions it accepts.
    /// </summary>
    internal abstract class PresenceStateBase : IPresenceState
    {
        #region Public properties

        public abstract StateMachine.States State { get; }

        public abstract String Name { get; }

        #endregion

        public virtual void SetToCurrent(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACEHIGH(() => Name, () => "SetToCurrent in " + Name);
        }

        /// <summary>
        /// Throws unless a state overrides it. Callers must only call Start in states that allow
        /// it, or catch the exception.
        /// </summary>
        public virtual IPresenceState Start(
            IPresenceStateMachine a_manager,
            SIPTransport a_transport,
            CFGFederationSettings a_configuration)
        {
            Log.Presence.TRACE(
                () => Name,
                () => "Start in " + Name + " not possible");

            //--------------------
            throw new InvalidOperationException(Name + " - Activate not possible");
        }

        /// <summary>
        /// The default for Stop is to throw. Deactivated and Error override it to return null, and
        /// Activated overrides it to move to the waiting state.
        /// </summary>
        public virtual IPresenceState Stop(IPresenceStateMachine a_manager, Boolean a_restart = true)
        {
            Log.Presence.TRACE(
                () => Name,
                () => "Stop in " + Name + " not possible");

            //--------------------
            throw new InvalidOperationException(Name + " - Stop not possible");
        }

        public virtual IPresenceState StartDone(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACE(
                () => Name,
                () => "StartDone in " + Name + " not possible");

            //--------------------
            throw new InvalidOperationException(Name + " - StartDone not possible");
        }

        public virtual IPresenceState StopDone(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACE(
                () => Name,
                () => "StopDone in " + Name + " not possible");

            //--------------------
            throw new InvalidOperationException(Name + " - StopDone not possible");
        }

        /// <summary>
        /// The default throws. Only Activated accepts an error here, so an error raised during
        /// startup or shutdown surfaces as an exception.
        /// </summary>
        public virtual IPresenceState ErrorOccured(
            IPresenceStateMachine a_manager,
            ATResourceString a_error)
        {
            Log.Presence.TRACE(
                () => Name,
                () => "ErrorOccured in " + Name + " not possible");

            //--------------------
            throw new InvalidOperationException(Name + " - ErrorOccured not possible");
        }

        public virtual IPresenceState ErrorDone(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACE(
                () => Name,
                () => "ErrorDone in " + Name + " not possible");

            //--------------------
            throw new InvalidOperationException(Name + " - ErrorDone not possible");
        }

        /// <summary>
        /// the primary state currently changed
        /// </summary>
        /// <param name="a_state">state to which the primary state was changed</param>
        public virtual void PrimaryStateChanged(IPresenceStateMachine a_manager, StateMachine.States a_state)
        {
        }

        /// <summary>
        /// a message was received from transport layer
        /// </summary>
        public virtual Boolean SipTransportRequestReceived(
            IPresenceStateMachine a_manager,
            SIPEndPoint a_localSipEndPoint,
            SIPEndPoint a_remoteSipEndPoint,
            SIPRequest a_sipRequest)
        {
            // False means the request was not consumed, which is the case in every state that is
            // not running.
            return false;
        }

        /// <summary>
        /// a message was received from transport layer
        /// </summary>
        public virtual Boolean SipTransportResponseReceived(
            IPresenceStateMachine a_manager,
            SIPEndPoint a_localSipEndPoint,
            SIPEndPoint a_remoteSipEndPoint,
            SIPResponse a_sipResponse)
        {
            // No state shown overrides this, so responses are always reported as not consumed.
            return false;
        }

        /// <summary>
        /// the template of the user, which is shown to this user, has changed
        /// </summary>
        public virtual void UserTemplateChanged(
            IPresenceStateMachine a_manager,
            Object a_sender,
            ATOnUserTemplateChangedEventArgs a_args)
        {
            Log.Presence.TRACE(
                () => Name,
                () => "UserTemplateChanged in " + Name + " not processed");
        }

        /// <summary>
        /// user license has been aquired, lost, changed or updated
        /// </summary>
        /// <param name="a_flags">
        /// the kind of change (UserChanged is set if the license for a specific user has been
        /// changed; LicenseChanged is set if the user licenses have been updated, in this case the user information must be reloaded from user manager</param>
        /// <param name="a_licenseState">new state of the license</param>
        /// <param name="a_userGuid">guid of the user</param>
        public virtual void UserLicenseChanged(
            IPresenceStateMachine a_manager,
            ATLicenseServices.LicenseChangeFlags a_flags,
            ATSingleLicenseClient.enumLicenseState a_licenseState,
            ATGuid a_userGuid)
        {
            Log.Presence.TRACE(
                () => Name,
                () => "UserLicenseChanged in " + Name + " not processed");
        }

        /// <summary>
        /// the template of the current users branch has changed
        /// </summary>
        public virtual void BranchTemplateChanged(
            IPresenceStateMachine a_manager,
            Object a_sender,
            ATOnTemplateChangedEventArgs a_args)
        {
            Log.Presence.TRACE(
                () => Name,
                () => "UserBranchTemplate in " + Name + " not processed");
        }

        /// <param name="a_newXmppAddress">new xmppaddress or ATUri.Empty of the user has been removed</param>
        /// <param name="a_oldXmppAddress">the old XMPP, used in xmppsignoff, to recalculate the mpod presence information</param>
        public virtual void UserXmppAddressChanged(
            IPresenceStateMachine a_manager,
            ATGuid a_userGuid,
            ATUri a_newXmppAddress,
            ATUri a_oldXmppAddress)
        {
            Log.Presence.TRACE(
                () => Name,
                () => "UserXmppAddressChanged in " + Name + " not processed");
        }
    }
}
