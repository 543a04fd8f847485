/*
 * Holds the data for a telephony conference: identifiers, timing, passwords, room capabilities and
 * state, and the list of members. Each member carries dial-in entries. A member can flatten these
 * entries into pipe-delimited text, and ParseDialInNumbers turns that text back into number and
 * language pairs. The constructor sets CallGuid to empty and Members to an empty list. The
 * members' own list properties start null until assigned, so the string builders check for null
 * before reading them.
 */
using System;
using System.Collections.Generic;






namespace CALBEREL.Atlas.Telephony.PBX
{
    /*****************************************************************************************************/



    public class FsConferenceData
    {

        public Guid CallGuid { get; set; }
        public Guid DBGuid { get; set; }

        /// <summary>
        /// The constructor creates this list empty, so callers can add members without a null check
        /// unless they replace the property.
        /// </summary>
        public List<FsConferenceMemberData> Members {get; set;}

        public System.Globalization.CultureInfo Culture { get; set; }

        public string GroupName { get; set; }
        public string Subject { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime ExpectedEndTime { get; set; }

        public Guid CnoServiceID { get; set; }

        public string GatewayName { get; set; }

        public string ModeratorPassword { get; set; }
        public string MemberPassword { get; set; }

        public enumConferenceRoomCaps Capabilities { get; set; }

        public enumConferenceRoomStates States { get; set; }
        public enumConferenceRoomStateFlags StateFlags { get; set; }
        public FsConferenceUpdateMode UpdateMode { get; set; }

        public class FsConferenceRoomData
        {
            /// <summary>Where a room's dial-in address is shown.</summary>
            [Flags] public enum AddressDisplayFlags { None = 0, Day = 0x1, XCal = 0x2 }
        }

        /*****************************************************************************************************/


        public FsConferenceData()
        {
            // Starts as Guid.Empty until a caller assigns a call identifier.
            this.CallGuid = Guid.Empty;
            this.Members = new List<FsConferenceMemberData>();
        }


        /*****************************************************************************************************/


        public enum FsConferenceDialInType
        {
            Intern,
            Extern
        }

        public class FsConferenceDialInEntry
        {
            public FsConferenceDialInType Type { get; set; }

            public string Language { get; set; }

            public string Intern { get; set; }

            public string Extern { get; set; }
        }


        /*****************************************************************************************************/


        public class FsConferenceMemberData
        {
            public Guid UserId { get; set; }
            public bool IsXPhoneUserGuid { get; set; }
            public Guid CallGuid { get; set; }
            public Guid DBGuid { get; set; }
            public Guid DialParamGuid { get; set; }

            public enum enumMemberType
            {
                Unknown,
                Owner,
                Moderator,
                Member,
            }

            public enumMemberType MemberType { get; set; }

            public string DialinId { get; set; }

            /// <summary>
            /// May be null, in which case GetDialInNumbers and GetDialInData return an empty
            /// string.
            /// </summary>
            public List<FsConferenceDialInEntry> DialInData { get; set; }

            /// <summary>
            /// May be null, in which case GetAlternativeDialInNumbers returns an empty string.
            /// </summary>
            public List<FsConferenceDialInEntry> AlternativeDialInData { get; set; }


            /// <summary>
            /// Separates whole entries. It is passed to string.Split as a string array so that the
            /// two-character sequence is matched as one unit.
            /// </summary>
            static readonly string[] m_splitNumberItems = new string[] { "||" };

            /// <summary>
            /// Separates the number and language fields inside one entry.
            /// </summary>
            static readonly char[] m_splitNumberItem = new char[] { '|' };

            /******************************************************/
            
            public enumConferenceMemberCaps Capabilities { get; set; }

            [Flags]
            public enum enumExtendedFlags
            {
                Empty = 0,
                /// <summary>
                /// The flag values combine bitwise, so a member that is both Creator and Activator
                /// holds 0x0003.
                /// </summary>
                Creator = 0x0001,
                Activator = 0x0002
            }

            public enumExtendedFlags ExtendedFlags { get; set; }
            public string XmppAddress { get; set; }

            public string DisplayName { get; set; }
            public string DnReference { get; set; }
            public List<string> PossibleFromNumbers { get; set; }

            public string Extended { get; set; }

            public List<Guid> DependCallGuids { get; set; }

            public List<string> EmailAddresses { get; set; }

            /*************************************************************/
            public string GetDialInNumbers()
            {
                // Both public variants delegate to the private overload and differ only in which
                // list they pass.
                return GetDialInNumbers(this.DialInData);
            }

            /*************************************************************/

            public string GetAlternativeDialInNumbers()
            {
                return GetDialInNumbers(this.AlternativeDialInData);
            }

            /*************************************************************/

            private string GetDialInNumbers(List<FsConferenceDialInEntry> a_dialInEntries)
            {
                string value = "";

                if (a_dialInEntries == null)
                {
                    return value;
                }

                foreach (FsConferenceDialInEntry entry in a_dialInEntries)
                {
                    // Every entry adds at least "|", even when Extern and Language are null, so
                    // from the second entry on the "||" separator is always inserted. For example,
                    // entries (123, de) and (456, en) give "123|de||456|en".
                    if (!string.IsNullOrEmpty(value))
                    {
                        value += "||";
                    }
                    value += string.Format("{0}|{1}", entry.Extern, entry.Language);
                }

                return value;
            }



            /*************************************************************/

            /// <summary>
            /// Returns List of Tuple(Extern, Language)
            /// </summary>
            /// <param name="a_numbers"></param>
            /// <returns></returns>
            internal static List<(string DialInNumber, string DialInLanguage)> ParseDialInNumbers(string a_numbers)
            {
                // This stays null rather than becoming an empty list when the input is empty or no
                // entry has two fields, so callers must check for null.
                List<(string, string)> value = null;

                if (string.IsNullOrEmpty(a_numbers))
                {
                    return value;
                }

                // RemoveEmptyEntries drops the empty pieces, such as one left by a trailing "||".
                string[] parts = a_numbers.Split(m_splitNumberItems, StringSplitOptions.RemoveEmptyEntries);

                try
                {
                    foreach (string part in parts)
                    {
                        string[] splittedParts = part.Split(m_splitNumberItem);
                        // Entries with fewer than two fields are skipped, and any fields after the
                        // second are ignored. For example, "123|de||456|en" yields (123, de) and
                        // (456, en).
                        if (splittedParts.Length >= 2)
                        {
                            if (value == null)
                            {
                                // The list is created lazily, so it exists only once at least one
                                // valid entry is found.
                                value = new List<(string, string)>();
                            }
                            value.Add((splittedParts[0], splittedParts[1]));
                        }
                    }
                }
                catch
                {
                    // currently no error handling, just invalidate the data
                    value = null;
                }

                return value;
            }

            /*************************************************************/

            public string GetDialInData()
            {
                // Unlike GetDialInNumbers, this joins only the Extern numbers with a single "|"
                // and leaves out languages, giving for example "123|456".
                string value = "";

                if (DialInData == null)
                {
                    return value;
                }

                foreach (FsConferenceDialInEntry entry in this.DialInData)
                {
                    // A separator is added only once value is non-empty, so a leading entry with a
                    // null or empty Extern adds neither text nor a separator.
                    if (!string.IsNullOrEmpty(value))
                    {
                        value += "|";
                    }
                    value += entry.Extern;
                }

                return value;
            }

        }



    }
}
