using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.User
{
    [Flags]
    public enum ATUserIncludeFlag
    {
        None = 0,
        DisplayName = 1,
        XMPPAddress = 2,
        XMPP_PRIVATE_INFO = 4
    }

    public enum ATUserRelationshipType
    {
        None,
        Contact,
        IsBeingIgnored,
        Blacklisted
    }

    [Flags]
    public enum ATAdministratorRole
    {
        None = 0,
        AtAdminRealm = 1
    }

    /// <summary>A server administrator.</summary>
    public class ATAdministrator
    {
        public ATGuid ObjectGuid { get; set; }
        public string EMail { get; set; }
        public ATAdministratorRole AdminRole { get; set; }
    }

    /// <summary>A user's account data.</summary>
    public class ATUser
    {
        public ATGuid UserGuid { get; set; }
        public string AccountName { get; set; }
        public string LastName { get; set; }
        public bool IsAdmin { get; set; }
        public bool InternalUser { get; set; }
    }

    [Serializable]
    public class ATUserExceptionUserNotFound : Exception
    {
        public ATUserExceptionUserNotFound(string a_message) : base(a_message) { }
    }

    [Serializable]
    public class ATUserExceptionUserExists : Exception
    {
        public ATUserExceptionUserExists(string a_message) : base(a_message) { }
    }

    /// <summary>A user's template was changed: which user, and what happened. Two names stand for adding and removing.</summary>
    public class ATOnUserTemplateChangedEventArgs : EventArgs
    {
        public enum EnAction
        {
            Add,
            Added = Add,
            Remove,
            Removed = Remove,
            Delete
        }

        public ATOnUserTemplateChangedEventArgs(ATGuid a_user, EnAction a_action)
        {
            User = a_user;
            Action = a_action;
        }

        public ATGuid User { get; }
        public EnAction Action { get; }
    }

    /// <summary>A branch template changed a function for the users of some configuration groups.</summary>
    public class ATOnTemplateChangedEventArgs : EventArgs
    {
        public ATOnTemplateChangedEventArgs(string a_function, List<ATGuid> a_configGroups)
        {
            Function = a_function;
            ConfigGroups = a_configGroups;
        }

        public string Function { get; }
        public List<ATGuid> ConfigGroups { get; }
    }

    /// <summary>The server's user manager, as the modules see it.</summary>
    public interface IATUserManager
    {
        event EventHandler<ATOnUserTemplateChangedEventArgs> OnUserTemplateChanged;

        /// <summary>Makes the user manager ask the module for its IATUserManagerEvents object ("UserManagerEvents").</summary>
        void AddUserManagerEvents(string a_moduleId);
        List<ATAdministrator> AdminQueryAll();
        bool HasAccess(ATGuid a_user, ATGuid a_otherUser, string a_right);
        bool IsNormalUserCreated(ATGuid a_user);
        (ATUserRelationshipType, List<ATUserRelationshipType>, object) RelationshipUserGetContactV6(ATGuid a_user, ATUri a_contact);
        bool? UserConvertToXmppAddress(ATUri a_uri, out ATUri a_xmppAddress, ATUserIncludeFlag a_flags, bool a_throw);
        ATUser UserGet(ATGuid a_user, ATUserIncludeFlag a_flags, bool a_throw);
        string UserGetAccountName(ATGuid a_user);
        List<ATGuid> UserGetByConfigGroup(List<ATGuid> a_configGroups);
        string UserGetCompanyName(ATGuid a_user, bool a_throw);
        string UserGetDisplayName(ATGuid a_user, ATUserIncludeFlag a_flags, bool a_throw);
        string UserGetEmailAddress(ATGuid a_user, bool a_throw);
        /// <summary>The user whose XMPP address (user@host) is a_address; <see cref="ATGuid.Empty"/> when none.</summary>
        ATGuid UserGetGuid(string a_address, ATUserIncludeFlag a_flags);
    }

    public interface IATBranchManager
    {
        event EventHandler<ATOnTemplateChangedEventArgs> OnTemplateChanged;
        void LicenseReload();
    }

    public interface IATWorkstationManager
    {
        /// <summary>Names of the functions (e.g. "Federation", "Presence") the user's template grants.</summary>
        List<string> GetFunctionsForUser(ATGuid a_user);
    }

    /// <summary>Users of federation partners that the server keeps as external users.</summary>
    public interface IATFederationExtUserManager
    {
        bool IsFedExtUserCreated(string a_address, ref ATGuid a_user);
        ATGuid FedExtUserCreate(string a_firstName, string a_lastName, string a_address);
        void FedExtUserSetActivity(ATGuid a_user);
    }

    /// <summary>Implemented by a module to hear of user changes.</summary>
    public interface IATUserManagerEvents
    {
        void OnUserRemoved(ATGuid a_guidUser);
        void OnUserAtlasLoginChanged(ATGuid a_guidUser, (ATUri newAccount, ATUri oldAccount)? a_xmppAccountChanged, bool a_xmppDomainChanged);
        void OnXmppDomainChanged(string a_xmppDomainNew, string a_xmppDomainOld);
    }
}

namespace CALBEREL.Atlas.User.Language
{
    public interface IATUserLanguageManager
    {
        /// <summary>The user's language as a culture name ("en", "de", ...).</summary>
        string GetUserLanguage(ATGuid a_user);
    }
}
