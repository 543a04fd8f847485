/*
 * Parses "key=value;" text into a dictionary and reads typed values back out of it. Both methods
 * report empty, malformed or missing input by returning null rather than by throwing.
 */
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.SipB2Bua
{
	internal class Helper
	{
		/// <summary>
		/// key1=value1; key2=value2;
		/// </summary>
		/// <param name="a_data"></param>
		/// <returns>returns null on error</returns>
		internal static Dictionary<string, string> StringDataToDictionary(string a_data)
		{
			Dictionary<string, string> dict = null;
			if (string.IsNullOrEmpty(a_data)) { return null; }

			var keyValues = a_data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			if (keyValues.Length == 0) { return null; }

			foreach (var keyValue in keyValues)
			{
				// Only parts that split into exactly two pieces count: "a=b=c" gives three pieces
				// and "a=" gives one (the empty piece is removed), so both are skipped without
				// error.
				var splited = keyValue.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
				if (splited.Length == 2)
				{
					if (dict == null)
					{
						dict = new Dictionary<string, string>();
					}
					// Keys are trimmed but values are not, so " k= v" stores "k" -> " v". For a
					// duplicate key the first value wins.
					if (!dict.ContainsKey(splited[0].Trim()))
					{
						dict.Add(splited[0].Trim(), splited[1]);
					}
				}
			}

			// Still null when no part held a valid pair, e.g. "x;y".
			return dict;
		}

		/// <summary>
		/// returns string, List <string> or int and null on error!!!
		/// </summary>
		/// <param name="a_dict"></param>
		/// <param name="a_key"></param>
		/// <param name="a_returnType"></param>
		internal static object GetValueFromDictionary(Dictionary<string, string> a_dict, string a_key, Type a_returnType)
		{
			if (string.IsNullOrEmpty(a_key) || a_dict == null || !a_dict.ContainsKey(a_key)) { return null; }

			if (a_returnType == typeof(string))
			{
				return a_dict[a_key];
			}

			if (a_returnType == typeof(List<string>))
			{
				// The value is split on '|' and empty pieces are dropped, so "a||b" gives ["a",
				// "b"].
				return new List<string>(a_dict[a_key].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
			}

			if (a_returnType == typeof(int))
			{
				// A non-numeric value gives null, not 0, so callers can tell it apart from a
				// stored zero.
				if (int.TryParse(a_dict[a_key], out var outInt))
				{
					return outInt;
				}

				return null;
			}

			return null;
		}
	}
}
