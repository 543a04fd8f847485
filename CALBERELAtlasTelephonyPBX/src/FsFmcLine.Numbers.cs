/*
 * Works out the number forms of an FMC line and fills the FreeSWITCH gateway user settings from
 * them. InitLineNumbers splits the LineAddress0 property into E.164, dialable and extension forms
 * using the gateway's country, area and home codes, then builds the OwnNumbers list that
 * IsOwnNumber matches against. GetFmcTelOptions writes a TelOptions snapshot of the line state
 * under SyncRoot, using the same keys that FillCommand reads (FmcNumber, OneNumber, FollowMe,
 * FollowMeState, Tag, Extended). FillCommand combines such options with PBX and gateway properties
 * to set numbers, follow-me, the param list and prefixes on an FmcGw. The Get helpers render a
 * number in the format chosen by an enumSipFormat property, and they read the LineAddress fields
 * that InitLineNumbers sets.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.Gateway.Fmc;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsFmcLine : XccBaseLine
    {
        #region private Methods             ************************************************

        /// <summary>
        /// Fill the FMC user settings of the gateway
        /// </summary>
        private bool FillCommand(FreeSwitchXmlLib.FmcGw a_gw)
        {
            // Both argument checks sit outside the try block, so these exceptions reach the caller
            // instead of being turned into a false return.
            if (null == a_gw) {
                throw new ArgumentNullException();
            }

            // The field is read once into a local, so the rest of the method works on one options
            // object even if the field is reassigned meanwhile.
            TelOptions telOptions = m_telOptions;

            if (null == telOptions) {
                throw new InvalidOperationException();
            }

            try
            {
                // Only the eActive feature state counts as active; any other state disables the
                // FMC user.
                a_gw.FmcUser.isActive = m_fmcFeatureState == enumFeatureStates.eActive;

                // With a_extension true, GetToHeader returns the formatted
                // AnyDeviceIndependentNumber if that property is set, otherwise the plain
                // LineAddressExt.
                a_gw.FmcUser.extension = GetToHeader(true);

                bool isStandalone = false;
                // The assignment inside the condition records Standalone, which forces follow-me
                // on here and also marks follow-me as enabled when isFollowMeEnabled is set below.
                if (isStandalone = telOptions.GetBool("Standalone", false)) {
                    a_gw.FmcUser.followMe = FreeSwitchXmlLib.FollowMe.eOn;
                }
                else {
                    // Turns the stored FollowMeState back into the gateway enum, the reverse of
                    // the mapping in GetFmcTelOptions. None or any unknown value falls back to the
                    // FollowMe flag: true gives eOn, false gives eAuto.
                    switch (telOptions.GetInt("FollowMeState", (int)enumNumberFollowMe.None)) {
                    case (int)enumNumberFollowMe.ManualOff:
                        a_gw.FmcUser.followMe = FreeSwitchXmlLib.FollowMe.eOff;
                        break;
                    case (int)enumNumberFollowMe.ManualOn:
                        a_gw.FmcUser.followMe = FreeSwitchXmlLib.FollowMe.eOn;
                        break;
                    case (int)enumNumberFollowMe.AutoOff:
                        a_gw.FmcUser.followMe = FreeSwitchXmlLib.FollowMe.eAuto;
                        break;
                    default:
                        a_gw.FmcUser.followMe = telOptions.GetBool("FollowMe", false) ? FreeSwitchXmlLib.FollowMe.eOn : FreeSwitchXmlLib.FollowMe.eAuto;
                        break;
                    }
                }
                // The non-short-circuit | evaluates both operands, but the result is the same as
                // ||.
                a_gw.FmcUser.isFollowMeEnabled = telOptions.GetBool("FollowMe", false) | isStandalone;

                bool isNoFollowMeNumber = false;
                // Active with follow-me: try the AssistedDialNumber property first, then the E.164
                // line address for a softphone or the FmcNumber option otherwise, and as a last
                // resort log a warning and use LineAddressE164.
                if (a_gw.FmcUser.isActive && a_gw.FmcUser.isFollowMeEnabled) {
                    if (string.IsNullOrEmpty(a_gw.FmcUser.fmcNumber = (string)this.Properties["AssistedDialNumber"].Value)) {
                        if (string.IsNullOrEmpty(a_gw.FmcUser.fmcNumber = this.SoftphoneSelected ? this.LineAddressE164 : m_telOptions.GetString("FmcNumber", "")))
                        {
                            Log.Write(Log.Prio.Warning, "\"FmcNumber\" is empty -> Feature \"FMC\" will turn off!");
                            a_gw.FmcUser.fmcNumber = this.LineAddressE164;
                        }
                    }
                }
                else {
                    // m_ctiNumber is kept across calls, so the caller id is formatted and adapted
                    // only while it is still empty.
                    if (string.IsNullOrEmpty(m_ctiNumber)) {
                        string sFormattedCallerId = GetFormattedCallerId((int)FmcPbx.Properties["XccCTIAgentCallingNumberFormat"].Value);
                        // The regex adaptation runs only when AdaptCSTAAddress exists and is
                        // active. On success its output replaces the number; on failure the error
                        // text is logged and the empty check below takes over.
                        if (null != FmcPbx.AdaptCSTAAddress && FmcPbx.AdaptCSTAAddress.InternalState == RegExpArray.enumInternalState.eActive)
                        {
                            string sAdaptString = null;
                            string sAdaptResult = null;
                            if (FmcPbx.AdaptCSTAAddress.TryReplace(sFormattedCallerId, ref sAdaptString, ref sAdaptResult, true))
                            {
                                m_ctiNumber = sAdaptString;
                                Log.Write(Log.Prio.Info, sAdaptResult); 
                            }
                            else
                            {
                                Log.Write(Log.Prio.Error, sAdaptResult);
                            }
                        }
                        // The formatted caller id without adaptation is used when adaptation was
                        // skipped, failed or produced an empty string.
                        if (string.IsNullOrEmpty(m_ctiNumber)) {
                            m_ctiNumber = sFormattedCallerId; 
                        }
                    }

                    // Only the case "active but follow-me disabled" sets isNoFollowMeNumber, which
                    // later adds OutboundFmcNumber to the param list.
                    if (!a_gw.FmcUser.isActive) {
                        Log.Write(Log.Prio.Warning, "AnyDevice feature is disabled!");
                    }
                    else if (!a_gw.FmcUser.isFollowMeEnabled) {
                        Log.Write(Log.Prio.Warning, "FollowMe is disabled!");
                        isNoFollowMeNumber = true;
                    }
                    a_gw.FmcUser.fmcNumber = this.m_ctiNumber;
                }

                // The From number depends on XccFromHeaderFormat. For example, LineAddressE164
                // "+4989123045" gives "+4989123045" (E164), "004989123045" (International) or
                // "4989123045" (Country). Unknown formats use the extension.
                switch ((int)GatewayPbx.Properties["XccFromHeaderFormat"].Value) {
                case (int)enumSipFormat.Default:
                    // Default format tries the OneNumber option, then LineAddressDialable. If both
                    // are empty it returns false and leaves a_gw partly filled.
                    if (string.IsNullOrEmpty(a_gw.FmcUser.fromNumber = telOptions.GetString("OneNumber", "")) && string.IsNullOrEmpty(a_gw.FmcUser.fromNumber = this.LineAddressDialable)) {
                        Log.Write(Log.Prio.Alert, "\"OneNumber\" is empty -> Feature \"FMC\" will turn off!");
                        return false;
                    }
                    break;
                case (int)enumSipFormat.E164:
                    a_gw.FmcUser.fromNumber = this.LineAddressE164;
                    break;
                case (int)enumSipFormat.International:
                    a_gw.FmcUser.fromNumber = this.LineAddressE164.Replace("+", "00");
                    break;
                case (int)enumSipFormat.Country:
                    a_gw.FmcUser.fromNumber = this.LineAddressE164.Replace("+", "");
                    break;
                default:
                    a_gw.FmcUser.fromNumber = this.LineAddressExt;
                    break;
                }

                string displayName = "";
                // fromName is written only when a display name exists; otherwise whatever a_gw
                // already holds stays.
                if (!string.IsNullOrEmpty(displayName = GetOwnerDisplayName())) {
                    a_gw.FmcUser.fromName = displayName;
                }

                //can be empty, in this case we will use owner number
                a_gw.FmcUser.redirectingId = GetRedirectingId(telOptions);

                // The softphone flags are only ever set to true here, never cleared, so values
                // already on a_gw remain when no softphone is selected.
                if (this.SoftphoneSelected) {
                    a_gw.FmcUser.isSoftphoneEnabled = true;
                    a_gw.FmcUser.isVideoSupported = this.CanVideo;
                }

                a_gw.FmcUser.tag = telOptions.GetString("Tag", "");

                // Collects semicolon-terminated key=value entries, for example
                // "DiversionHeaderFormat=2;BypassMedia=true;". The string is then turned into the
                // param array at the end.
                var paramList = new System.Text.StringBuilder();

                //extended param string
                paramList.AppendFormat("DiversionHeaderFormat={0};", (int)Pbx.Properties["XccDiversionHeaderFormat"].Value);

                if (isNoFollowMeNumber) {
                    paramList.AppendFormat("OutboundFmcNumber={0};", telOptions.GetString("FmcNumber", ""));
                }

                if (!string.IsNullOrEmpty((string)Pbx.Properties["XCCAdaptFromHeaderInbound"].Value)) {
                    paramList.AppendFormat("MatchReplaceFromHeaderString={0};", (string)Pbx.Properties["XCCAdaptFromHeaderInbound"].Value);
                }

                if ((bool)GatewayPbx.Properties["XccFromHeaderAsCLIP"].Value)
                {
                    paramList.Append("FromHeaderAsCLIP=true;");
                }

                if ((bool)GatewayPbx.Properties["XccLineNumberAsClipSecondLeg"].Value)
                {
                    paramList.Append("LineNumberAsCLIP=true;");
                }

                if ((bool)GatewayPbx.Properties["XccAgentContactAsE164"].Value)
                {
                    paramList.Append("AgentContactAsE164=true;");
                }

                if (BypassMedia)
                {
                    paramList.Append("BypassMedia=true;");
                }

                // The mobile flag is sent only when the selected types contain Mobile and not
                // Desktop.
                if (SoftphoneSelectedTypes.HasFlag(SoftphoneType.Mobile) && !SoftphoneSelectedTypes.HasFlag(SoftphoneType.Desktop))
                {
                    paramList.Append("SoftphoneMobile=true;");
                }

                // The Extended option is appended verbatim after the generated entries;
                // GetFmcTelOptions fills it from m_extended.DictionaryToString().
                paramList.Append(telOptions.GetString("Extended", ""));

                a_gw.FmcUser.param = paramList.ToString().StringToFmcGwFmcUserParamArray();

                a_gw.inPrefix = (string)Pbx.Properties["XccGatewayInPrefix"].Value;
                a_gw.outPrefix = (string)Pbx.Properties["XccGatewayOutPrefix"].Value;
                a_gw.useRedirectingId = (bool)Pbx.Properties["XccUseRedirectionIdOnFmc"].Value;
                a_gw.diversionPattern = (string)Pbx.Properties["XccDiversionPattern"].Value;

                // A non-empty XccGlobalFmcExtOnXccSide overrides the gateway's E.164 global
                // follow-me number.
                if (string.IsNullOrEmpty((string)Pbx.Properties["XccGlobalFmcExtOnXccSide"].Value)) {
                    a_gw.globalExtension = GatewayPbx.GlobalFollowMeNumberE164;
                }
                else {
                    a_gw.globalExtension = (string)Pbx.Properties["XccGlobalFmcExtOnXccSide"].Value;
                }

                Log.Write(Log.Prio.Info, "fmcNumber:[{0}] RedirectId:[{1}] OneNumber:[{2}] FromName:[{3}] FollowMe:[{4}] Softphone:[{5}] VideoSupport:[{6}] Tag:[{7}]!",
                a_gw.FmcUser.fmcNumber, a_gw.FmcUser.redirectingId, a_gw.FmcUser.fromNumber, a_gw.FmcUser.fromName, a_gw.FmcUser.isFollowMeEnabled, a_gw.FmcUser.isSoftphoneEnabled, a_gw.FmcUser.isVideoSupported, a_gw.FmcUser.tag);

                return true;
            }
            catch (Exception a_excp) {
                Log.Write(Log.Prio.Error, a_excp);
            }

            return false;
        }

        #region private Get  Methods        ************************************************
        /// <summary>
        /// Checks AnyDeviceIndependentNumber first, then a_extension, then the line address format.
        /// With international format it rebuilds the number from the gateway codes. Example: codes
        /// 49/89/123, extension "45", in-prefix "0" gives "045", "+4989123045", "004989123045" or
        /// "4989123045". Note that a_withoutPrefix is not passed on for the independent number.
        /// </summary>
        private string GetToHeader(bool a_extension = false, bool a_withoutPrefix = false)
        {
            string lineId;
            if (!string.IsNullOrEmpty(lineId = (string) Properties["AnyDeviceIndependentNumber"].Value)) {
                return GetNumberFromatFromCanonical(lineId, (int) GatewayPbx.Properties["XccToHeaderFormat"].Value);
            }
            else
            {
                if (a_extension) {
                    return LineAddressExt;
                }
                else {
                    if ((int)GatewayPbx.Properties["XccLineAddressFormat"].Value == (int)CALBEREL.Atlas.Telephony.enumTelephoneNumberFormat.eInternational)
                    {
                        string lineAddressExt = this.LineAddressExt;
                        // The gateway in-prefix goes before the extension unless a_withoutPrefix
                        // asks to leave it out.
                        if (!string.IsNullOrEmpty((string)Pbx.Properties["XccGatewayInPrefix"].Value) && !a_withoutPrefix)
                        {
                            lineAddressExt = (string)Pbx.Properties["XccGatewayInPrefix"].Value + lineAddressExt;
                        }

                        var gwcno = GatewayPbx.GwCnoServiceClass;

                        System.Text.StringBuilder number = new System.Text.StringBuilder();
                        if (!string.IsNullOrEmpty(gwcno.CountryCode))
                        {
                            number.Append(gwcno.CountryCode);
                        }
                        if (!string.IsNullOrEmpty(gwcno.AreaCode))
                        {
                            number.Append(gwcno.AreaCode);
                        }
                        if (!string.IsNullOrEmpty(gwcno.HomeNumber))
                        {
                            number.Append(gwcno.HomeNumber);
                        }

                        switch ((int)GatewayPbx.Properties["XccToHeaderFormat"].Value)
                        {
                            case (int)enumSipFormat.Extension:
                                return lineAddressExt;
                            case (int)enumSipFormat.E164:
                                return "+" + number.ToString() + lineAddressExt;
                            case (int)enumSipFormat.International:
                                return "00" + number.ToString() + lineAddressExt;
                            case (int)enumSipFormat.Country:
                                return number.ToString() + lineAddressExt;
                        }

                        return lineAddressExt;
                    }
                    else
                    {
                        // Non-international line addresses are taken as canonical
                        // "division-target" strings and formatted by GetNumberFromatFromCanonical.
                        return GetNumberFromatFromCanonical(LineAddress, (int)GatewayPbx.Properties["XccToHeaderFormat"].Value, a_withoutPrefix);
                    }
                }
            }
        }

        /// <summary>
        /// An explicit RedirectingId property wins. Otherwise the E.164 line address is formatted
        /// per XccDiversionHeaderFormat, and unknown formats fall back to plain E.164.
        /// </summary>
        private string GetRedirectingId(TelOptions a_telOp = null)
        {
            if (!string.IsNullOrEmpty((string)Properties["RedirectingId"].Value)) {
                return (string)Properties["RedirectingId"].Value;
            }
            else {
                switch ((int)GatewayPbx.Properties["XccDiversionHeaderFormat"].Value) {
                case (int)enumSipFormat.E164:
                    return LineAddressE164;
                case (int)enumSipFormat.International:
                    return LineAddressE164.Replace("+", "00");
                case (int)enumSipFormat.Country:
                    return LineAddressE164.Replace("+", "");
                case (int)enumSipFormat.Extension:
                    return LineAddressExt;
                }

                return LineAddressE164;
            }
        }
        #endregion


        #region private Entry Methods       ************************************************
        /// <summary>
        /// Builds a new TelOptions while holding SyncRoot, so all values come from one consistent
        /// line state. With an acknowledged softphone, the FmcNumber key carries OneNumber and the
        /// configured FmcNumber moves to FallbackNumber.
        /// </summary>
        private TelOptions GetFmcTelOptions()
        {
            TelOptions telOptions = new TelOptions();

            using (TimedLock.Lock(this.SyncRoot)) {

                if (SoftphoneSelectedAck) {
                    telOptions.SetString("FmcNumber", this.OneNumber);
                    telOptions.SetString("FallbackNumber", this.FmcNumber);
                }
                else {
                    telOptions.SetString("FmcNumber", this.FmcNumber);
                }

                telOptions.SetString("RedirectId", this.RedirectionId);
                telOptions.SetString("OneNumber", this.OneNumber);
                telOptions.SetBool("FollowMe", m_followMe == FreeSwitchXmlLib.FollowMe.eOn);

                // Reverse of the FollowMeState switch in FillCommand; any other m_followMe value
                // leaves the key unset.
                switch (this.m_followMe) {
                case FreeSwitchXmlLib.FollowMe.eOff:
                    telOptions.SetInt("FollowMeState", (int)enumNumberFollowMe.ManualOff);
                    break;
                case FreeSwitchXmlLib.FollowMe.eOn:
                    telOptions.SetInt("FollowMeState", (int)enumNumberFollowMe.ManualOn);
                    break;
                case FreeSwitchXmlLib.FollowMe.eAuto:
                    telOptions.SetInt("FollowMeState", (int)enumNumberFollowMe.AutoOff);
                    break;
                }

                telOptions.SetString("FollowMeFwdNumber", this.GetFollowMeNumber());
                telOptions.SetString("Tag", this.m_tag);
                telOptions.SetBool("Softphone", SoftphoneSelectedAck);
                telOptions.SetInt("FmcDeviceFlags", FmcDeviceFlags);

                // Only enabled clients count. Identities are joined as "guid=host;guid=host", and
                // device types are OR-combined. The count check avoids Aggregate, which throws on
                // an empty sequence, and gives 0 instead.
                if (SoftphoneSelectedAck) {
                    var clientDataList = m_softphoneClients.Values.Where(x => x.ClientIsEnabled).ToList();
                    telOptions.SetInt("SoftphoneClientCount", clientDataList.Count);
                    telOptions.SetString("SoftphoneClientIdentities", string.Join(";", clientDataList.Select(x => string.Format("{0}={1}", x.ClientGuid, x.HostName))));
                    var clientDevTypeList = clientDataList.Select(x => x.FmcDeviceTypesWithFallback(0xFF)).ToList();
                    telOptions.SetInt("SoftphoneDeviceTypes", clientDevTypeList.Count > 0 ? clientDevTypeList.Aggregate((x, y) => (x | y)) : 0);
                }

                telOptions.SetString("DevicePartnerNumbers", (string)GatewayPbx.Properties["XccGwListedDirectoryNumbers"].Value);
                telOptions.SetString("Extended", this.m_extended.DictionaryToString() ?? "");
            }

            return telOptions;
        }

        #endregion

        /// <summary>
        /// An independent number is formatted with XccFollowMeFormat. Otherwise the target is the
        /// global FMC extension, preferring XccGlobalVirtualFollowMeUserNo, when redirection id on
        /// FMC is enabled and XccGlobalFmcExt is set, or else the line extension. Example:
        /// in-prefix "0" and extension "45" gives "045".
        /// </summary>
        public string GetFollowMeNumber()
        {
            string sTarget;
            string anyDeviceIndepNumber;
            if (!string.IsNullOrEmpty(anyDeviceIndepNumber = (string)Properties["AnyDeviceIndependentNumber"].Value)) {
                sTarget = GetNumberFromatFromCanonical(anyDeviceIndepNumber, (int)GatewayPbx.Properties["XccFollowMeFormat"].Value);
            }
            else 
            {
                string sInPrefix = string.IsNullOrEmpty((string)Pbx.Properties["XccGatewayInPrefix"].Value) ? "" : (string)Pbx.Properties["XccGatewayInPrefix"].Value;
                string sTargetNumber = "";
                bool bSuppressInPrefix = false;
                // && binds before the assignment, so bSuppressInPrefix is true exactly when the
                // global extension path is taken; that path never gets the in-prefix.
                if (bSuppressInPrefix = (bool)Pbx.Properties["XccUseRedirectionIdOnFmc"].Value && !string.IsNullOrEmpty((string)Pbx.Properties["XccGlobalFmcExt"].Value)) {
                    if (string.IsNullOrEmpty((string)Pbx.Properties["XccGlobalVirtualFollowMeUserNo"].Value)) {
                        sTargetNumber = (string)Pbx.Properties["XccGlobalFmcExt"].Value;
                    }
                    else {
                        sTargetNumber = (string)Pbx.Properties["XccGlobalVirtualFollowMeUserNo"].Value;
                    }
                }
                else {
                    sTargetNumber = this.LineAddressExt;
                }
                // An empty target number yields "" instead of a bare prefix.
                sTarget = (string.IsNullOrEmpty(sTargetNumber) ? "" : string.Format("{0}{1}", bSuppressInPrefix ? "" : sInPrefix, sTargetNumber));
            }
            return sTarget;
        }

        #endregion

        #region public members              *********************************************
        internal FsGatewayPbx GatewayPbx
        {
            // The cast yields null when Pbx is not an FsGatewayPbx; callers in this class
            // dereference the result without checking.
            get { return Pbx as FsGatewayPbx; }
        }

        #region public Methods              ************************************************

        /// <summary>
        /// Build a sip-uri by the FMC pbx
        /// </summary>
        /// <returns>sip uri or null in case of failure</returns>
        internal string GetSipUri(string a_number) {
            // Both checks log an error and return null rather than throwing. A valid result looks
            // like "sofia/gateway/GW_profile/045".
            if (string.IsNullOrEmpty(a_number)) {
                Log.Write(Log.Prio.Error, "\"a_number\" my not be empty!!!");
                return null;
            }
            if (string.IsNullOrEmpty(GatewayPbx.SipProfileName)) {
                Log.Write(Log.Prio.Error, "\"SipProfileName\" my not be empty!!!");
                return null;                                  
            }

            return String.Format("sofia/gateway/GW_{0}/{1}", GatewayPbx.SipProfileName, a_number);
        }
        #endregion

        #endregion

        #region private          Methods     		********************************************
        private void InitLineNumbers()
        {
            // Extension and dialable forms are reset first. When LineAddress0 is empty they stay
            // null and InitOwnNumbers is not called here.
            LineAddress = (string)Properties["LineAddress0"].Value;

            LineAddressExt = null;
            LineAddressDialable = null;

            if (!string.IsNullOrEmpty(LineAddress)) {
                // International format: E.164 is taken as-is, the dialable form replaces "+" with
                // "00", and the extension strips the leading "+" and then the country, area and
                // home codes, each only if the previous code matched. Example: "+4989123045" with
                // codes 49/89/123 gives extension "045".
                if ((int)GatewayPbx.Properties["XccLineAddressFormat"].Value == (int)enumTelephoneNumberFormat.eInternational) {
                    LineAddressE164 = LineAddress;
                    LineAddressDialable = LineAddress.Replace("+", "00");
                    LineAddressExt = LineAddressE164.TrimStart('+');

                    CnoServiceClass cnoClass = GatewayPbx.GwCnoServiceClass;
                    if (!string.IsNullOrEmpty(cnoClass.CountryCode) && LineAddressExt.StartsWith(cnoClass.CountryCode)) {
                        LineAddressExt = LineAddressExt.Substring(cnoClass.CountryCode.Length);
                        if (!string.IsNullOrEmpty(cnoClass.AreaCode) && LineAddressExt.StartsWith(cnoClass.AreaCode)) {
                            LineAddressExt = LineAddressExt.Substring(cnoClass.AreaCode.Length);
                            if (!string.IsNullOrEmpty(cnoClass.HomeNumber) && LineAddressExt.StartsWith(cnoClass.HomeNumber)) {
                                LineAddressExt = LineAddressExt.Substring(cnoClass.HomeNumber.Length);
                            }
                        }
                    }
                }
                else {
                    // Other formats strip parentheses and dashes but not spaces. Example:
                    // "+49(89)123-45" gives dialable "00498912345" and E.164 "+498912345".
                    LineAddressDialable = LineAddress
                        .Replace("+", "00")
                        .Replace("(", "")
                        .Replace(")", "")
                        .Replace("-", "");

                    LineAddressE164 = LineAddress
                        .Replace("(", "")
                        .Replace(")", "")
                        .Replace("-", "");

                    int idx = LineAddress.LastIndexOf('-');
                    // The text after the last dash becomes the extension only when a dash exists
                    // and is not the final character; "+49(89)123-45" gives "45".
                    if (idx > -1 && idx < LineAddress.Length - 1) {
                        LineAddressExt = LineAddress.Substring(idx + 1);
                        Log.Write(Log.Prio.Info, "Orig - LineAddressExt=" + LineAddressExt);
                    }
                    else {
                        // Without a usable dash, the extension comes from the same code stripping
                        // as in the international case.
                        LineAddressExt = LineAddressE164.TrimStart('+');

                        CnoServiceClass cnoClass = GatewayPbx.GwCnoServiceClass;
                        if (!string.IsNullOrEmpty(cnoClass.CountryCode) && LineAddressExt.StartsWith(cnoClass.CountryCode)) {
                            LineAddressExt = LineAddressExt.Substring(cnoClass.CountryCode.Length);
                            if (!string.IsNullOrEmpty(cnoClass.AreaCode) && LineAddressExt.StartsWith(cnoClass.AreaCode)) {
                                LineAddressExt = LineAddressExt.Substring(cnoClass.AreaCode.Length);
                                if (!string.IsNullOrEmpty(cnoClass.HomeNumber) && LineAddressExt.StartsWith(cnoClass.HomeNumber)) {
                                    LineAddressExt = LineAddressExt.Substring(cnoClass.HomeNumber.Length);
                                }
                            }
                        }
                        Log.Write(Log.Prio.Info, "LineAddressExt=" + LineAddressExt);
                    }
                }

                InitOwnNumbers();
            }
        }

        /// <summary>
        /// Checks in this order: exact match with any line form, then the temporary caller id, then
        /// a suffix match against OwnNumbers.
        /// </summary>
        public bool IsOwnNumber(string a_number)
        {
            Log.Write(Log.Prio.Info, "IsOwnNumber - " + a_number + "?");

            if (LineAddressExt == a_number || LineAddressE164 == a_number || LineAddressDialable == a_number) {
                return true;
            }

            // OwnNumbers is built lazily when InitLineNumbers has not filled it yet.
            if (null == OwnNumbers) {
                InitOwnNumbers();
            }

            if (!string.IsNullOrWhiteSpace(TmpCallerId) && TmpCallerId == a_number) {
                return true;
            }

            // filter out possible TN number as cli
            bool result = false;
            CnoServiceClass cnoClass = GatewayPbx.GwCnoServiceClass;
            for (int i = 0; i < OwnNumbers.Length; ++i) {
                // A suffix match on a longer form counts at once. A match on the bare extension
                // counts only when the number is no longer than InternalCnoLength. Example:
                // extension "45" with length 4 accepts "0045" but rejects "4912345".
                if (a_number.EndsWith(OwnNumbers[i])) {
                    if (OwnNumbers[i] != LineAddressExt)
                    {
                        result = true;
                        break;
                    }
                    else
                    {
                        if (a_number.Length <= cnoClass.InternalCnoLength)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }
        #endregion

        #region private Methods             ************************************************
        /// <summary>
        /// Builds the owned forms from longest to shortest: country+area+home+extension down to the
        /// extension alone. Missing codes count as empty, and a null extension gives an empty list.
        /// </summary>
        private void InitOwnNumbers()
        {
            CnoServiceClass csvClass = GatewayPbx.GwCnoServiceClass;
            string n4 = this.LineAddressExt;                                            //EXTENSION
            if (n4 == null) {
                OwnNumbers = new string[0];
                return;
            }
            string n3 = (csvClass.HomeNumber ?? string.Empty) + n4;                     //HOME     EXTENSION
            string n2 = (csvClass.AreaCode ?? string.Empty) + n3;                       //AREA HOME EXTENSION
            string n1 = (csvClass.CountryCode ?? string.Empty) + n2;                    //COUNTRY AREA HOME EXTENSION

            OwnNumbers = new string[] { n1, n2, n3, n4 };   //default

        }

        /// <summary>
        /// Expects a canonical "division-target" string. Anything blank or not splitting into
        /// exactly two non-empty parts at '-' gives an empty string.
        /// </summary>
        private string GetNumberFromatFromCanonical(string a_canonical, int a_format, bool a_withoutPrefix = false)
        {
            if (string.IsNullOrWhiteSpace(a_canonical)) {
                return string.Empty;
            }

            string[] parts = a_canonical.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Count() != 2) {
                return string.Empty;
            }

            // Only parentheses are removed from the division; the target is trimmed and may get
            // the gateway in-prefix.
            string division = parts[0].Replace("(", "");
            division = division.Replace(")", "");
            string target = parts[1].Trim();

            if (!string.IsNullOrEmpty((string)Pbx.Properties["XccGatewayInPrefix"].Value) && !a_withoutPrefix)
            {
                target = (string)Pbx.Properties["XccGatewayInPrefix"].Value + target;
            }

            // Example: "+49(89)123-45" with in-prefix "0" gives "045" (Extension), "+4989123045"
            // (E164), "004989123045" (International) or "4989123045" (Country). Unknown formats
            // return the target alone.
            switch (a_format)
            {
                case (int)enumSipFormat.Extension:
                    return target;
                case (int)enumSipFormat.E164:
                    return division + target;
                case (int)enumSipFormat.International:
                    return division.Replace("+", "00") + target;
                case (int)enumSipFormat.Country:
                    return division.Replace("+", "") + target;
            }

            return target;
        }

        #endregion

    }
}
