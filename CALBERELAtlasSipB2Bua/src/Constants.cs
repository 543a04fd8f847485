/*
 * Shared string and timeout constants: log texts, the name of the private SIP header, regex
 * patterns that split a canonical phone number into parts or pull a SIP URI out of a header value,
 * and two 10-second timeouts.
 */
using System;

namespace CALBEREL.Atlas.SipB2Bua
{
	internal class Constants
	{
		public Constants() { }

		/// <summary>
		/// Exceptions log string
		/// </summary>
		public static readonly string StrException = "Exception: {0}";
		public static readonly string StrKeepAlivePing = "KeepAlivePing";
		public static readonly string StrTimeOut = "Time Out";

		/// <summary>
		/// P-CALBEREL-Private
		/// </summary>
		public static readonly string CALBEREL_PrivateData = "P-CALBEREL-Private";

		/// <summary>
		/// ^\s*\+\s*(?<international>\d+)\s*\(\s*(?<national>\d+)\s*\)\s*(?<company>\d+)\s*-\s*(?<extension>\d+)\s*$
		/// </summary>
		public static readonly string StrCanonicalPattern = @"^\s*\+\s*(?<international>\d+)\s*\(\s*(?<national>\d+)\s*\)\s*(?<company>\d+)\s*-\s*(?<extension>\d+)\s*$";

		/// <summary>
		/// 10.000 milliseconds
		/// </summary>
		public static TimeSpan MonitorTimeOut = TimeSpan.FromMilliseconds(10000d);

		/// <summary>
		/// 10.000 milliseconds
		/// </summary>
		public static TimeSpan TaskTimeout = TimeSpan.FromMilliseconds(10000d);

		/// <summary>
		/// Captures the text after the first '&lt;' up to the next '&gt;' or ';'. For example,
		/// "Name &lt;sip:100@host;transport=udp&gt;" yields sipUri "sip:100@host", and a value with
		/// no angle brackets does not match.
		/// </summary>
		public static readonly string StrSipUriPattern = @"^[^<]*<(?<sipUri>[^>;]+).*>.*$";
	}
}
