/*
 * Serializes any non-null object to an XML string through FsXmlLibHelper.ObjectToXmlString,
 * turning a null argument or a thrown exception into a false result with an error message instead
 * of letting it escape.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.SoftphoneXmlLib;
using System;
using System.Xml.Serialization;
using CALBEREL.Atlas.Telephony.XmlLib;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper
{
    class ConfigHelper
    {
        public static bool TryGetConfigXmlString(Object a_obj, out string a_xml, out string a_errorMsg)
        {
            a_errorMsg = null;
            a_xml = null;

            if (a_obj == null)
            {
                a_errorMsg = "a_obj my not be null!";
                return false;
            }

            try
            {
                // The root element name reported by the serializer is discarded; only the XML text
                // is returned.
                string root;
                a_xml = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.FsXmlLibHelper.ObjectToXmlString(a_obj, out root);
                return true;
            }
            catch (Exception e)
            {
                a_errorMsg = e.Message;
            }

            return false;
        }
    }
}
