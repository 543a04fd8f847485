/*
 * Holds one request/response exchange with the server. The constructor fixes the connection, the
 * method, an id issued by the connection, the URI template with its parameters and an optional
 * request body. The response side is filled in at most once, by SetResponse or by TrySetError. The
 * expanded Uri and the type part of the trace text are each computed on first use and then cached.
 * ResponseReceived, Success and Failed all derive from ResponseCode, where zero means no response
 * yet.
 */
using System;
using System.Net;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    abstract class BSOperation
    {
        private string m_uri;
        private string m_typesTrace;

        /// <summary>
        /// A null template and null parameters become an empty string and BSParams.Empty, so later
        /// readers never see null for either.
        /// </summary>
        public BSOperation(BSConnection a_connection,
            BSMethod a_method, string a_paramsUri, BSParams a_params = null, object a_request = null)
        {
            Connection = a_connection ?? throw new ArgumentNullException("a_connection");

            Method = a_method;
            Id = Connection.OperationIdFactory.NextId;

            ParamsUri = a_paramsUri ?? string.Empty;
            Params = a_params ?? BSParams.Empty;

            Request = a_request;
        }

        public BSConnection Connection { get; private set; }

        public long Id { get; private set; }

        public BSMethod Method { get; private set; }

        public string ParamsUri { get; private set; }

        public string Uri
        {
            get
            {
                // The template is expanded only on the first read and then cached. ParamsUri and
                // Params have private setters and are only set in the constructor, so the cached
                // value cannot go stale.
                var uri = m_uri;
                if (uri == null)
                {
                    uri = ParamsUri ?? string.Empty;
                    if (Params != null)
                    {
                        uri = Params.ReplaceWildcardParams(uri);
                    }
                    m_uri = uri;
                }
                return uri;
            }
        }

        public BSParams Params { get; private set; }

        public object Request { get; private set; }

        public bool HasEmptyRequest => null == Request;

        public object Response { get; private set; }

        public abstract Type RequestType { get; }

        public abstract Type ResponseType { get; }

        public bool HasEmptyResponse => ResponseType == null;

        public HttpStatusCode ResponseCode { get; private set; }

        public string ResponseReason { get; private set; }

        public virtual void SetResponse(HttpStatusCode a_code, string a_reason, object a_response = null)
        {
            // Zero is reserved to mean no response, so it cannot be stored as a real code. A
            // second call after any code has been set, including one set by TrySetError, throws.
            if (0 == (int)a_code)
            {
                throw new ArgumentNullException("a_code");
            }
            if (0 != (int)ResponseCode)
            {
                throw new InvalidOperationException("Response already initialized.");
            }
            ResponseCode = a_code;
            ResponseReason = a_reason ?? string.Empty;
            Response = a_response;
        }

        public Uri AutoRedirect { get; private set; }

        public void SetAutoRedirect(string a_uri)
        {
            try
            {
                // A null or relative string makes the Uri constructor throw, and the redirect is
                // then cleared to null instead of failing.
                AutoRedirect = new Uri(a_uri);
            }
            catch
            {
                AutoRedirect = null;
            }
        }

        public void SetResponse(int a_code, string a_reason, object a_response = null)
        {
            this.SetResponse((HttpStatusCode)a_code, a_reason, a_response);
        }

        public bool TrySetError(string a_reason, HttpStatusCode? a_code = null)
        {
            if (0 != (int)ResponseCode)
            {
                return false;
            }
            // A missing or zero code becomes 900, and any code below 400, such as 200, becomes
            // 901, so Failed is always true afterwards; a code like 404 is kept as given. Nothing
            // changes and false is returned when a response is already set.
            if (0 == (int)(a_code ?? 0))
            {
                a_code = (HttpStatusCode)900;
            }
            else if (a_code < HttpStatusCode.BadRequest)
            {
                a_code = (HttpStatusCode)901;
            }

            ResponseCode = a_code.Value;
            ResponseReason = a_reason ?? string.Empty;
            return true;
        }

        public bool ResponseReceived => 0 != (int)ResponseCode;

        public bool Success => this.ResponseCode.IsSuccess();

        public bool Failed => ResponseReceived && !Success;

        public string ToString(bool a_trace, Uri a_baseAddress = null)
        {
            // Built only once. With RequestType Foo and no ResponseType the suffix is ",in=Foo",
            // and with neither type it is empty.
            var types = m_typesTrace ?? (m_typesTrace =
                RequestType != null && ResponseType != null
                    ? string.Format(",in={0},out={1}", RequestType, ResponseType)
                    : RequestType != null && ResponseType == null
                        ? string.Format(",in={0}", RequestType)
                        : RequestType == null && ResponseType != null
                            ? string.Format(",out={0}", ResponseType)
                            : string.Empty
            );

            // The trace form also prints the base address followed directly by Uri, and, once a
            // response exists, its code and reason. The short form shows only id, method, types
            // and code.
            if (a_trace)
            {
                return 0 == (int)ResponseCode
                    ? string.Format("BSOperation({0},{1},{2}{3}{4})",
                        Id, Method, a_baseAddress, Uri, types)
                    : string.Format("BSOperation({0},{1},{2}{3}{4},code={5},reason={6})",
                        Id, Method, a_baseAddress, Uri, types, ResponseCode, ResponseReason);
            }
            return 0 == (int)ResponseCode
                ? string.Format("BSOperation({0},{1}{2})",
                    Id, Method, types)
                : string.Format("BSOperation({0},{1}{2},code={3})",
                    Id, Method, types, ResponseCode);
        }

        public override string ToString()
        {
            return ToString(false, null);
        }
    }
}
