// Builders of the module's database commands (dbApiCmd) and helpers for their data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Common
{
    public static class FsXmlLibCommon
    {
        /// <summary>Creates the module's common database (sent when the switch connects).</summary>
        public static dbApiCmd GetCommandObjectCreateCommonDB()
            => new dbApiCmd { action = Action.create, Items = new object[] { new CommonDB() } };
    }
}

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper
{
    /// <summary>A line's one-number (FMC) settings.</summary>
    public static class FsXmlLibOneNumber
    {
        /// <summary>A "set" command for the line's one-number settings, to be filled in (Items[0] is the FmcGw with its FmcUser).</summary>
        public static dbApiCmd GetCommandObjectSetFmcNumber(string a_gatewayName, string a_lineName)
            => new dbApiCmd { action = Action.set, Items = new object[] { new FmcGw { name = a_gatewayName, FmcUser = new FmcGwFmcUser { name = a_lineName } } } };

        public static dbApiCmd GetCommandObjectDeleteFmcNumber(string a_lineName, string a_gatewayName)
            => new dbApiCmd { action = Action.delete, Items = new object[] { new FmcGw { name = a_gatewayName, FmcUser = new FmcGwFmcUser { name = a_lineName } } } };

        /// <summary>Deletes the one-number settings of all lines of the gateway.</summary>
        public static dbApiCmd GetCommandObjectDeleteFmcGateway(string a_gatewayName)
            => new dbApiCmd { action = Action.delete, Items = new object[] { new FmcGw { name = a_gatewayName } } };

        /// <summary>The params as a dictionary (empty when there are none; a later name wins).</summary>
        public static Dictionary<string, string> FmcGwFmcUserParamArrayToDictionary(FmcGwFmcUserParam[] a_params)
        {
            var result = new Dictionary<string, string>();
            foreach (var p in a_params ?? new FmcGwFmcUserParam[0])
                if (!string.IsNullOrEmpty(p?.name))
                    result[p.name] = p.value ?? "";
            return result;
        }

        /// <summary>"name=value;name2=value2" as params; parts without a name are left out.</summary>
        public static FmcGwFmcUserParam[] StringToFmcGwFmcUserParamArray(this string a_params)
            => (a_params ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p[0].Trim().Length > 0)
                .Select(p => new FmcGwFmcUserParam { name = p[0].Trim(), value = p.Length > 1 ? p[1] : "" })
                .ToArray();
    }

    /// <summary>A line's forwardings.</summary>
    public static class FsXmlLibForwarding
    {
        public static dbApiCmd GetCommandObjectSetForwarding(FmcForwarding[] a_forwardings)
            => new dbApiCmd { action = Action.set, Items = (a_forwardings ?? new FmcForwarding[0]).Cast<object>().ToArray() };
    }
}

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.CnoDataHelper
{
    /// <summary>The number format of a gateway.</summary>
    public static class CnoDataHelper
    {
        public static dbApiCmd GetCommandObjectSetCnoData(string a_gatewayName, string a_areaCode, string a_countryCode, string a_homeNumber,
            uint a_internalCnoLength, string a_internationalDialPrefix, string a_longDistanceDialPrefix, string a_additional)
        {
            if (string.IsNullOrEmpty(a_gatewayName))
                return null;
            return new dbApiCmd
            {
                action = Action.set,
                Items = new object[]
                {
                    new CnoData
                    {
                        gwName = a_gatewayName, areaCode = a_areaCode, countryCode = a_countryCode, homeNumber = a_homeNumber,
                        internalCnoLength = a_internalCnoLength, internationalDialPrefix = a_internationalDialPrefix,
                        longDistanceDialPrefix = a_longDistanceDialPrefix, additional = a_additional,
                    },
                },
            };
        }

        public static dbApiCmd GetCommandObjectDeleteCnoData(string a_gatewayName)
            => string.IsNullOrEmpty(a_gatewayName) ? null : new dbApiCmd { action = Action.delete, Items = new object[] { new CnoData { gwName = a_gatewayName } } };

        /// <summary>
        /// Rules of a number-format service (rows of pattern and replacement) as one value of a "name=value;" list: rows apart by
        /// '|', pattern and replacement by ',', each part URI-escaped. False when there are no rows or fewer than 2 columns.
        /// </summary>
        public static bool TryCnoRegExpReplacerToString(string[,] a_rules, out string a_result)
        {
            a_result = null;
            if (a_rules == null || a_rules.GetLength(0) == 0 || a_rules.GetLength(1) < 2)
                return false;
            a_result = string.Join("|", Enumerable.Range(0, a_rules.GetLength(0))
                .Select(r => Uri.EscapeDataString(a_rules[r, 0] ?? "") + "," + Uri.EscapeDataString(a_rules[r, 1] ?? "")));
            return true;
        }
    }
}

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.InternalNumberHelper
{
    /// <summary>The numbers a gateway routes internally.</summary>
    public static class InternalNumberHelper
    {
        public static dbApiCmd GetCommandObjectSetInternalNumberMap(List<string> a_numbers, string a_gatewayName)
            => string.IsNullOrEmpty(a_gatewayName) ? null
                : new dbApiCmd { action = Action.set, Items = new object[] { new InternalNumberMap { gwName = a_gatewayName, numbers = (a_numbers ?? new List<string>()).Distinct().ToArray() } } };

        public static dbApiCmd GetCommandObjectDeleteInternalNumberMap(string a_gatewayName)
            => string.IsNullOrEmpty(a_gatewayName) ? null : new dbApiCmd { action = Action.delete, Items = new object[] { new InternalNumberMap { gwName = a_gatewayName } } };
    }
}

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceHelper
{
    /// <summary>Delayed conference actions the module runs in order.</summary>
    [Flags]
    public enum ConferenceAsyncAction
    {
        None = 0, CheckStopConference = 1, CloseConf = 2, DelayedCheckStopConference = 4, LastMemberIsLeft = 8, PreDelayedModeratorHasLeftsMessage = 16,
    }

    /// <summary>A delayed action for the conference (by its switch name).</summary>
    [XmlRoot("conferenceAsync")]
    public class ConferenceAsyncData
    {
        public ConferenceAsyncData() { }
        public ConferenceAsyncData(string a_name, ConferenceAsyncAction a_action) { name = a_name; action = a_action; }
        [XmlAttribute] public string name;
        [XmlAttribute] public ConferenceAsyncAction action;
    }

    public static class FsXmlLibConference
    {
        /// <summary>Cleans the module's conferences up: all but the given (still open) ones go.</summary>
        public static dbApiCmd GetCleanupConferencesObj(List<Conference> a_keep)
            => new dbApiCmd { action = Action.cleanup, Items = (a_keep ?? new List<Conference>()).Cast<object>().ToArray() };

        public static dbApiCmd GetDeleteConferenceObj(string a_name)
            => new dbApiCmd { action = Action.delete, Items = new object[] { new Conference { name = a_name } } };

        public static string LanguageToString(Language a_language) => a_language.ToString();

        /// <summary>The role of that name (any case), or Role.unknown.</summary>
        public static Role StringToRole(string a_role)
            => Enum.TryParse(a_role, true, out Role role) && Enum.IsDefined(typeof(Role), role) ? role : Role.unknown;
    }
}

// Namespaces the part's files name in using directives, with nothing the part takes from them.
namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.LogConfiguration { }
namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Constants { }
namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.HandlingEnums.CapiInfos { }
namespace CALBEREL.Atlas.Telephony.XmlLib { }
namespace CALBEREL.Atlas.SoftphoneXmlLib { }
