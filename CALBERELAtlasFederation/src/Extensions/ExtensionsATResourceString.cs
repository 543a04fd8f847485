/*
 * Extension methods that return an ATResourceString's localized value, either for a given culture
 * or for the culture that UserManagerServices reports for a user id.
 */
using System.Globalization;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.Federation.Extensions
{
    internal static class ExtensionsATResourceString
    {
        public static string GetInUserLanguage(this ATResourceString a_string, ATGuid a_user)
        {
            return a_string.GetLocalValue(UserManagerServices.GetUserCulture(a_user));
        }

        public static string GetInUserLanguage(this ATResourceString a_string, CultureInfo a_culture)
        {
            return a_string.GetLocalValue(a_culture);
        }
    }
}
