// Stand-in for the SIPSorcery library (not served here): SIP requests and responses, parsed from and
// written to the wire.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SIPSorcery.SIP
{
    public abstract partial class SIPMessage
    {
        public SIPHeader Header { get; set; } = new SIPHeader();
        public string Body { get; set; }
        public DateTime Created { get; } = DateTime.Now;
        /// <summary>Where the message arrived or leaves (set by the transport).</summary>
        public SIPEndPoint LocalSIPEndPoint { get; set; }
        public SIPEndPoint RemoteSIPEndPoint { get; set; }

        protected abstract string FirstLine { get; }

        public override string ToString()
        {
            var body = Body ?? "";
            int length = Encoding.UTF8.GetByteCount(body);
            Header.ContentLength = length;
            return FirstLine + SIPConstants.CRLF + Header.ToString(length) + SIPConstants.CRLF + body;
        }

        public byte[] GetBytes() => Encoding.UTF8.GetBytes(ToString());

        internal static string[] SplitLines(string a_text) => a_text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

        /// <summary>Parses one whole message (start line, headers, body); null if it is not SIP.</summary>
        public static SIPMessage ParseSIPMessage(string a_text, SIPEndPoint a_local, SIPEndPoint a_remote)
        {
            int end = a_text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int sepLen = 4;
            if (end < 0) { end = a_text.IndexOf("\n\n", StringComparison.Ordinal); sepLen = 2; }
            var head = end < 0 ? a_text : a_text.Substring(0, end);
            var body = end < 0 ? "" : a_text.Substring(end + sepLen);
            var lines = new List<string>();
            foreach (var line in SplitLines(head))
            {
                // folded continuation lines join the previous header
                if (lines.Count > 0 && line.Length > 0 && (line[0] == ' ' || line[0] == '\t')) { lines[lines.Count - 1] += " " + line.Trim(); }
                else if (line.Length > 0) { lines.Add(line); }
            }
            if (lines.Count == 0) { return null; }
            var start = lines[0];
            SIPMessage msg;
            if (start.StartsWith(SIPConstants.SIP_VERSION_STRING, StringComparison.OrdinalIgnoreCase))
            {
                var parts = start.Split(new[] { ' ' }, 3);
                var status = (SIPResponseStatusCodesEnum)int.Parse(parts[1]);
                msg = new SIPResponse(status, parts.Length > 2 ? parts[2] : "");
            }
            else
            {
                var parts = start.Split(' ');
                if (parts.Length != 3 || !parts[2].Equals(SIPConstants.SIP_VERSION_STRING, StringComparison.OrdinalIgnoreCase)) { return null; }
                msg = new SIPRequest(SIPMethods.Parse(parts[0]), SIPURI.ParseSIPURI(parts[1])) { MethodName = parts[0] };
            }
            msg.Header = SIPHeader.ParseSIPHeaders(lines.Skip(1));
            if (msg.Header.ContentLength > 0)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                body = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, msg.Header.ContentLength));
            }
            msg.Body = body.Length > 0 ? body : null;
            msg.LocalSIPEndPoint = a_local;
            msg.RemoteSIPEndPoint = a_remote;
            return msg;
        }
    }

    public partial class SIPRequest : SIPMessage
    {
        public SIPMethodsEnum Method { get; set; }
        /// <summary>The method as written on the wire (for methods outside the enum).</summary>
        public string MethodName { get; set; }
        public SIPURI URI { get; set; }

        public SIPRequest(SIPMethodsEnum a_method, SIPURI a_uri)
        {
            Method = a_method;
            MethodName = a_method.ToString();
            URI = a_uri;
        }

        public SIPRequest(SIPMethodsEnum a_method, string a_uri) : this(a_method, SIPURI.ParseSIPURI(a_uri)) { }

        protected override string FirstLine => $"{MethodName} {URI} {SIPConstants.SIP_VERSION_STRING}";

        public static SIPRequest ParseSIPRequest(string a_text) => ParseSIPMessage(a_text, null, null) as SIPRequest;

        public SIPRequest Copy()
        {
            var copy = ParseSIPRequest(ToString());
            copy.LocalSIPEndPoint = LocalSIPEndPoint;
            copy.RemoteSIPEndPoint = RemoteSIPEndPoint;
            return copy;
        }
    }

    public partial class SIPResponse : SIPMessage
    {
        public SIPResponseStatusCodesEnum Status { get; set; }
        public int StatusCode => (int)Status;
        public string ReasonPhrase { get; set; }
        public bool IsSuccessStatusCode => StatusCode >= 200 && StatusCode < 300;

        public SIPResponse(SIPResponseStatusCodesEnum a_status, string a_reasonPhrase)
        {
            Status = a_status;
            ReasonPhrase = string.IsNullOrEmpty(a_reasonPhrase) ? SIPResponseText.Reason(a_status) : a_reasonPhrase;
        }

        protected override string FirstLine => $"{SIPConstants.SIP_VERSION_STRING} {StatusCode} {ReasonPhrase}";

        public static SIPResponse ParseSIPResponse(string a_text) => ParseSIPMessage(a_text, null, null) as SIPResponse;

        /// <summary>
        /// A response to a request: Via, From, To, Call-ID and CSeq copied; a To tag added to a
        /// final or provisional (non-100) response when the request had none. It goes back where
        /// the request came from.
        /// </summary>
        public static SIPResponse GetResponse(SIPRequest a_request, SIPResponseStatusCodesEnum a_status, string a_reasonPhrase)
        {
            var response = new SIPResponse(a_status, a_reasonPhrase);
            var rh = a_request.Header;
            var h = response.Header;
            foreach (var via in rh.Vias.Via) { h.Vias.AddBottomViaHeader(via); }
            h.From = rh.From;
            h.To = SIPToHeader.ParseToHeader(rh.To.ToString());
            if (a_status != SIPResponseStatusCodesEnum.Trying && string.IsNullOrEmpty(h.To.ToTag)) { h.To.ToTag = CallProperties.CreateNewTag(); }
            h.CallId = rh.CallId;
            h.CSeq = rh.CSeq;
            h.CSeqMethod = rh.CSeqMethod;
            h.MaxForwards = 70;
            response.LocalSIPEndPoint = a_request.LocalSIPEndPoint;
            response.RemoteSIPEndPoint = a_request.RemoteSIPEndPoint;
            return response;
        }

        public SIPResponse Copy()
        {
            var copy = ParseSIPResponse(ToString());
            copy.LocalSIPEndPoint = LocalSIPEndPoint;
            copy.RemoteSIPEndPoint = RemoteSIPEndPoint;
            return copy;
        }
    }
}
