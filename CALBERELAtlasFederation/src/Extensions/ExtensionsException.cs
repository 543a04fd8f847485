/*
 * Returns an exception's message, localized when it is an ATException. One overload looks up the
 * user's culture through UserManagerServices, and the other takes the culture directly. Any other
 * exception type yields its plain Message.
 */
extern alias AtlasSrvExport;
extern alias UserServiceSrvExport;

using System;
using System.Globalization;
using AtlasSrvExport::CALBEREL.Atlas.Log;
using UserServiceSrvExport::CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.Federation.Extensions
{
    public static class ExtensionsException
    {
        public static string GetMessageInUserLanguage(this Exception a_exception, ATGuid a_user)
        {
            if (a_exception is ATException l_exception)
            {
                return l_exception.GetMessageLocale(UserManagerServices.GetUserCulture(a_user), false);
            }
            else
            {
                return a_exception.Message;
            }
        }

        public static string GetMessageInUserLanguage(this Exception a_exception, CultureInfo a_culture)
        {
            if (a_exception is ATException l_exception)
            {
                return l_exception.GetMessageLocale(a_culture, false);
            }
            else
            {
                return a_exception.Message;
            }
        }
    }
}
