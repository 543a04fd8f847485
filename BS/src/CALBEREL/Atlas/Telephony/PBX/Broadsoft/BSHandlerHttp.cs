/*
 * Sends BSOperations over HTTP and records each outcome on the operation. ConnectAsync sets the
 * state to connected and creates the cancellation source, and every request in ExecuteAsync uses
 * that source's token, so ExecuteAsync depends on ConnectAsync having run first. ExecuteAsync
 * encodes a body for POST and PUT, issues the request, and decodes a successful reply into the
 * operation; otherwise it stores the status, an error or a detected redirect. The authenticating
 * subclass rebuilds its HttpClient through a supplied factory whenever the authentication's
 * Modified value changes, and reports each result back to the authentication.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.Extensions;
using TelLib2;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    internal class BSHandlerHttp : BSHandler
    {
        /// <summary>
        /// Protected so the authenticating subclass can swap in a rebuilt client; DisconnectAsync
        /// leaves this client undisposed.
        /// </summary>
        protected HttpClient m_httpClient;
        /// <summary>
        /// Cancelling it in DisconnectAsync aborts requests still in flight.
        /// </summary>
        private CancellationTokenSource m_cancel;

        public BSHandlerHttp(BSConnection a_connection, HttpClient a_httpClientShared, ITelTrace a_trace=null, string a_traceClientId="") : base(a_connection, a_trace, a_traceClientId)
        {
            m_httpClient = a_httpClientShared ?? throw new ArgumentNullException(nameof(a_httpClientShared));
        }

        /// <summary>
        /// Leaves m_httpClient null; the authenticating subclass assigns it through its factory.
        /// </summary>
        protected BSHandlerHttp(BSConnection a_connection, ITelTrace a_trace=null, string a_traceClientId="") : base(a_connection, a_trace, a_traceClientId)
        {
        }

        public override Task ConnectAsync()
        {
            SetState(BSConnectionState.Connected);
            m_cancel = new CancellationTokenSource();
            return Task.FromResult(true);
        }

        public override Task DisconnectAsync()
        {
            SetState(BSConnectionState.Disconnected);
            // Cancels before disposing so pending requests see the cancellation; clearing the
            // field makes later ExecuteAsync calls fail on m_cancel.Token, and the catch records
            // that failure.
            m_cancel?.Cancel();
            m_cancel.SafeDispose();
            m_cancel = null;
            return Task.FromResult(true);
        }

        public override async Task<Boolean> ExecuteAsync(BSOperation a_operation)
        {
            if(a_operation == null)
            {
                throw new ArgumentNullException(nameof(a_operation));
            }

            HttpResponseMessage response = null;
            try
            {
                VerifyConnected();
                // Stays default for GET and DELETE, so their trace shows no pending data.
                var content = default((String pendingData, HttpContent httpContent));

                Task<HttpResponseMessage> pendingResponse = null;
                // A method outside these four cases leaves pendingResponse null, so the await
                // below throws and the catch records the error.
                switch (a_operation.Method)
                {
                    case BSMethod.POST:
                        content = EncodeRequest(a_operation);
                        pendingResponse = m_httpClient.PostAsync(a_operation.Uri, content.httpContent, m_cancel.Token);
                        break;

                    case BSMethod.GET:
                        pendingResponse = m_httpClient.GetAsync(a_operation.Uri, m_cancel.Token);
                        break;

                    case BSMethod.PUT:
                        content = EncodeRequest(a_operation);
                        pendingResponse = m_httpClient.PutAsync(a_operation.Uri, content.httpContent, m_cancel.Token);
                        break;

                    case BSMethod.DELETE:
                        pendingResponse = m_httpClient.DeleteAsync(a_operation.Uri, m_cancel.Token);
                        break;
                }

                Trace.TRACE_Verbose(() => $"Operation-OUT {a_operation.ToString(true, m_httpClient.BaseAddress)} pending: {content.pendingData}");
                response = await pendingResponse.ConfigureAwait(false);
                if(response.StatusCode.IsSuccess())
                {
                    String xml = null;
                    // Operations flagged as having an empty response skip reading the body and get
                    // a null decoded response.
                    if(a_operation.HasEmptyResponse == false)
                    {
                        xml = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        a_operation.SetResponse(response.StatusCode, response.ReasonPhrase, Connection.Coding.Decode(xml));
                    }
                    else
                    {
                        a_operation.SetResponse(response.StatusCode, response.ReasonPhrase, null);
                    }

                    // At debug level the decoded response is re-encoded for the trace, falling
                    // back to the raw body when encoding yields null.
                    Trace.TRACE_Verbose(() => $"Operation-RET { a_operation } succeeded: {(Trace.IsDebugLevel && a_operation.Response!=null ? (Connection.Coding.EncodeResponse(a_operation) ?? xml) : xml) }");
                    return true;
                }

                a_operation.SetResponse(response.StatusCode, response.ReasonPhrase, null);
                Trace.TRACE_Error(() => $"Operation-RET { a_operation } failed");
                // Compares only scheme, host and port of the final request against the base
                // address, ignoring case; a difference means the client followed a redirect to
                // another server, whose scheme and server part is stored on the operation.
                if(Uri.Compare(response.RequestMessage.RequestUri, m_httpClient.BaseAddress, UriComponents.SchemeAndServer, UriFormat.UriEscaped, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    var uri = response.RequestMessage.RequestUri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
                    Trace.TRACE_Warning(() => $"Operation-RET { a_operation } detected an AutoRedirect to {uri}");
                    a_operation.SetAutoRedirect(uri);
                }

                return false;
            }
            catch(Exception e)
            {
                // Any exception, including cancellation after disconnect, is recorded on the
                // operation and the method returns false instead of throwing.
                a_operation.TrySetError(e.Message);
                Trace.TRACE_Error(() => $"Operation {a_operation.ToString(true, m_httpClient.BaseAddress)} failed: {e}");
            }
            finally
            {
                // Disposes the response on every path.
                response.SafeDispose();
            }

            return false;
        }

        private (String, HttpContent) EncodeRequest(BSOperation a_operation)
        {
            // A null encoding becomes an empty body; the string is also returned for the trace.
            var s = Connection.Coding.EncodeRequest(a_operation, !Trace.IsDebugLevel) ?? String.Empty;
            HttpContent c = new StringContent(s, System.Text.Encoding.UTF8, "application/xml");
            return (s, c);
        }
    }

    internal sealed class BSHandlerHttpAuthentication : BSHandlerHttp, IDisposable
    {
        /// <summary>
        /// Receives the current client, its handler data, the authentication and the connection
        /// flags, and returns the client and data to use from then on.
        /// </summary>
        private readonly Func<HttpClient, (HttpClientHandler, NetworkCredential, AuthenticationHeaderValue), BSAuthentication, BSConnectionFlags, Tuple<HttpClient, (HttpClientHandler, NetworkCredential, AuthenticationHeaderValue)>> m_initHttpClient;
        
        private (HttpClientHandler handler, NetworkCredential credential, AuthenticationHeaderValue authHeader) m_httpClientData;
        private Boolean m_disposed = false;

        public BSAuthentication Authentication { get; private set; }

        // Create a handler that uses custom authentication.
        public BSHandlerHttpAuthentication(BSConnection a_connection, BSAuthentication a_authentication, Func<HttpClient, (HttpClientHandler, NetworkCredential, AuthenticationHeaderValue), BSAuthentication, BSConnectionFlags, Tuple<HttpClient, (HttpClientHandler, NetworkCredential, AuthenticationHeaderValue)>> a_initHttpClient, ITelTrace a_trace = null) : base(a_connection, a_trace, a_authentication?.UserId ?? "")
        {
            Authentication = a_authentication ?? throw new ArgumentNullException(nameof(a_authentication));
            m_initHttpClient = a_initHttpClient ?? throw new ArgumentNullException(nameof(a_initHttpClient));
        }

        public void Dispose()
        {
            // Setting the flag makes ExecuteAsync reject every later operation as unauthorized.
            m_disposed = true;
            m_httpClient.SafeDispose();
        }
        
        /// <summary>
        /// The Modified value last applied to the client; when it differs from the current value,
        /// ExecuteAsync rebuilds the client before sending.
        /// </summary>
        private Int32 m_authenticationModified = 0;
        public override async Task<Boolean> ExecuteAsync(BSOperation a_operation)
        {
            // Rejects without any network call when disposed, already unauthorized or holding an
            // invalid password, reporting 401.
            if(m_disposed || Authentication.IsUnauthorized || Authentication.IsPasswordValid==false)
            {
                a_operation.TrySetError("*Unauthorized*", HttpStatusCode.Unauthorized);
                return false;
            }
            try
            {
                Int32 auth = Authentication.Modified;
                if(m_authenticationModified != auth)
                {
                    (m_httpClient, m_httpClientData) = m_initHttpClient(m_httpClient, m_httpClientData, Authentication, Connection.Pbx.Item4);
                    m_authenticationModified = auth;
                }
            }
            catch(Exception e)
            {
                a_operation.TrySetError(e.Message);
                Trace.TRACE_Error(() => $"Operation {a_operation.ToString(true, m_httpClient?.BaseAddress)} failed while initializing HttpClient for {Authentication}: {e}");
                return false;
            }

            Boolean ret = await base.ExecuteAsync(a_operation).ConfigureAwait(false);
            // The outcome and response code go back to the authentication; a warning is traced
            // only when SetAuthorized returns true.
            if(Authentication.SetAuthorized(ret, a_operation.ResponseCode))
            {
                Trace.TRACE_Warning(() => $"SetAuthorized={ret} {Authentication}");
            }

            return ret;
        }
    }
}
