/*
 * Provides static string utilities: a fixed anonymous marker, a reducer that turns text into ASCII
 * made only of letters, digits, underscore and dot, and converters between dictionaries and
 * "key=value;key=value" strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper
{
   internal class StringHelper
   {
      /// <summary>
      /// Returns "anonymous"
      /// </summary>
      public static string AnonymousString { get { return "anonymous"; } }


      /// <summary>
      /// Returns an ASCII string of a_string, without any special letters.
      /// </summary>
      /// <param name="a_string">an valid UTF8 encoded string, use Encoding.ToUTF8!</param>
      /// <returns>an ASCII string of a_string, without any special letters.</returns>
      public static string GetPrettyAsciiString(string a_string, Dictionary<char, char> a_replaceChar = null)
      {
         if (String.IsNullOrEmpty(a_string))
         {
            throw new ArgumentNullException("a_string may not be null or empty!");
         }
         string utfString = a_string.Trim();
         // Characters with no ASCII form become "x" through the encoder fallback. A
         // whitespace-only input is empty after Trim and yields no bytes, which the check below
         // rejects.
         byte[] utfBytes = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(Encoding.ASCII.EncodingName, new EncoderReplacementFallback("x"), new DecoderExceptionFallback()), Encoding.Unicode.GetBytes(utfString));
         if(utfBytes.Length == 0)
         {
            throw new ArgumentException("a_string does not contain UTF 8 characters!");
         }
         // Each run of characters other than letters, digits, underscore and dot becomes one
         // underscore, so "Müller Hans" gives "Mxller_Hans".
         return Regex.Replace(Encoding.ASCII.GetString(utfBytes), @"[^a-zA-Z0-9_.]+", "_", RegexOptions.Compiled);
      }


      public static string DictionaryToString(Dictionary<string, string> a_arg)
      {
         if(null == a_arg || a_arg.Count == 0)
         {
            return null;
         }
         // Joins pairs in the dictionary's enumeration order, for example "a=1;b=2". Null or empty
         // input gives null.
         return a_arg.Select(x => x.Key + "=" + x.Value).Aggregate((s1, s2) => s1 + ";" + s2);
      }

      public static Dictionary<string, string> StringToDictionary(string a_arg)
      {
         if(String.IsNullOrEmpty(a_arg))
         {
            return null;
         }
         string[] items = a_arg.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
         // Pieces that do not split into exactly two parts on "=", or that have an empty key, are
         // dropped, so "a=1;b;c=x=y;=z" gives only a=1. A repeated key makes ToDictionary throw.
         return items.Select(item => item.Split(new[] { '=' }))
             .Where(pair => pair.Length == 2 && !String.IsNullOrEmpty(pair[0]))
             .ToDictionary(s => s[0], s => s[1] == null ? "" : s[1]);
      }
   }
}
