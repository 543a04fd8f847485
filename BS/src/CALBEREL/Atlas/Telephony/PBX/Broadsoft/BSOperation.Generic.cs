using System;
using System.Net;
using CALBEREL.Atlas.Telephony.PBX.Broadsoft;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    /// <summary>
    /// Handle an API request.
    /// </summary>
    /// <typeparam name="TRequest">The type of the Request Body.</typeparam>
    /// <typeparam name="TResponse">The type of the Response Body.</typeparam>
    /// <remarks>
    /// Response Status == 200 means Success.
    /// Futher information in the Response Body in case of an error.
    /// The response body is either a BroadWorksDocument or a BroadWorksException.
    /// </remarks>
    class BSOperation<TRequest, TResponse> :
        BSOperation
        where TRequest : class
        where TResponse : class
    {

        #region Private

        /// <summary>
        /// Static per generic instantiation, not shared across different BSOperation&lt;,&gt;
        /// types.
        /// </summary>
        private static readonly Type m_requestType;
        private static readonly Type m_responseType;

        #endregion
        #region Construct

        /// <summary>
        /// Runs once per closed generic type, so each TRequest/TResponse pair caches its own pair
        /// of types.
        /// </summary>
        static BSOperation()
        {
            m_requestType = typeof(TRequest);
            // typeof(object) marks "no request body", so RequestType reports null instead of
            // object; callers use that null to decide that nothing is serialized.
            if (m_requestType == typeof(object))
            {
                m_requestType = null;
            }

            // Same rule for the response: object means no body is expected, and ResponseType
            // returns null.
            m_responseType = typeof(TResponse);
            if (m_responseType == typeof(object))
            {
                m_responseType = null;
            }
        }

        /// <summary>
        /// Create a BroadWorks request.
        /// </summary>
        /// <param name="a_connection">A currently open connection to BroadWorks.</param>
        /// <param name="a_method">The HTTP method.</param>
        /// <param name="a_paramsUri">The method and a list of parameters.</param>
        /// <param name="a_params">Additional parameters added to the URL.</param>
        /// <param name="a_request">Parameter data sent in the HTTP request body.</param>
        /// <seealso cref="InvokeAsync"/>
        /// <seealso cref="PathFormat"/>
        /// <remarks>
        /// It is highly recommended to use BSParam to guarantee correct paramUri.
        /// </remarks>
        public BSOperation(
            BSConnection a_connection,
            BSMethod a_method,
            string a_paramsUri,
            BSParams a_params = null,
            TRequest a_request = null)
            :base(a_connection, a_method, a_paramsUri, a_params, a_request )
        {
            // A request body is required whenever TRequest is a real type; only the object
            // placeholder (Get and Empty operations) may pass null.
            if( a_request==null && typeof(TRequest)!=typeof(object))
                throw new ArgumentNullException(nameof(a_request));
        }

        #endregion
        #region Request

        /// <summary>
        /// The Request Body, if present.
        /// </summary>
        public TRequest Request => (TRequest)base.Request;

        /// <summary>
        /// The type of the Request Body, if any.
        /// </summary>
        /// <remarks>
        /// typeof(TRequest) might not be tightly enough defined.
        /// </remarks>
        public override Type RequestType => m_requestType;

        #endregion
        #region Response

        /// <summary>
        /// The Response Body if available.
        /// </summary>
        public TResponse Response => (TResponse)base.Response;

        /// <summary>
        /// The type of the Response, if any.
        /// </summary>
        /// <remarks>
        /// typeof(TResponse) might not be tightly enough defined.
        /// </remarks>
        public override Type ResponseType => m_responseType;

        /// <summary>
        /// Store the HTTP response in the BSOperation.
        /// </summary>
        /// <param name="a_code">The HTTP Response status.</param>
        /// <param name="a_reason">Possibly a server error message.</param>
        /// <param name="a_response">The Response body, if available.</param>
        /// <seealso cref="ResponseType"/>
        public override void SetResponse(HttpStatusCode a_code, string a_reason, object a_response=null)
        {
            // Operations flagged as having an empty response skip both the type check and the 444
            // rewrite, so any status and body pass straight to the base.
            if( !HasEmptyResponse )
            {
                // Rejects a body whose runtime type is not TResponse or derived from it; otherwise
                // the typed Response property would throw on its cast later.
                if( a_response!=null && !typeof(TResponse).IsAssignableFrom(a_response.GetType()) )
                    throw new InvalidOperationException($"Type {a_response.GetType()} is invalid for {this}.");

                // A success status with no body is turned into 444 so callers checking IsSuccess
                // see the missing body as a failure rather than an empty result. This applies only
                // when HasEmptyResponse is false.
                if( a_response==null && a_code.IsSuccess() )
                    a_code = (HttpStatusCode)444;
            }
            
            // The base class stores the code, reason and body; this override only validates and
            // may replace the code before that.
            base.SetResponse(a_code, a_reason, a_response);
        }

        #endregion

    }

    /// <summary>
    /// A Get operation has a Response but no Request.
    /// </summary>
    /// <typeparam name="TResponse">The type of the OCI Response.</typeparam>
    class BSOperationGet<TResponse> :
        BSOperation<object, TResponse>
        where TResponse : class
    {
        /// <summary>
        /// Create a BroadWorks request.
        /// </summary>
        /// <param name="a_connection">A currently open connection to BroadWorks.</param>
        /// <param name="a_method">The HTTP method.</param>
        /// <param name="a_paramsUri">The method and a list of parameters.</param>
        /// <param name="a_params">Additional parameters added to the URL.</param>
        /// <seealso cref="InvokeAsync"/>
        /// <seealso cref="PathFormat"/>
        /// <remarks>
        /// It is highly recommended to use OCIParam to guarantee correct paramUri.
        /// </remarks>
        public BSOperationGet(
            BSConnection a_connection,
            BSMethod a_method,
            string a_paramsUri,
            BSParams a_params=null)
            :base(a_connection, a_method, a_paramsUri, a_params )
        {
        }
    }

    /// <summary>
    /// A Set operation has a Request but no Response.
    /// </summary>
    /// <typeparam name="TRequest">The type of the OCI Request.</typeparam>
    class BSOperationSet<TRequest> :
        BSOperation<TRequest, object>
        where TRequest : class
    {
        /// <summary>
        /// Create a BroadWorks request.
        /// </summary>
        /// <param name="a_connection">A currently open connection to BroadWorks.</param>
        /// <param name="a_method">The HTTP method.</param>
        /// <param name="a_paramsUri">The method and a list of parameters.</param>
        /// <param name="a_params">Additional parameters added to the URL.</param>
        /// <param name="a_request">Parameter data sent in the HTTP request body.</param>
        /// <seealso cref="InvokeAsync"/>
        /// <seealso cref="PathFormat"/>
        /// <remarks>
        /// It is highly recommended to use OCIParam to guarantee correct paramUri.
        /// </remarks>
        public BSOperationSet(
            BSConnection a_connection,
            BSMethod a_method,
            string a_paramsUri,
            BSParams a_params,
            TRequest a_request)
            :base(a_connection, a_method, a_paramsUri, a_params, a_request )
        {
        }
    }

    /// <summary>
    /// An operation without Request nor Response.
    /// </summary>
    class BSOperationEmpty :
        BSOperation<object, object>
    {
        /// <summary>
        /// Passes null as the request, which the base constructor accepts because TRequest is
        /// object here.
        /// </summary>
        public BSOperationEmpty(
            BSConnection a_connection,
            BSMethod a_method,
            string a_paramsUri,
            BSParams a_params
            )
            :base(a_connection, a_method, a_paramsUri, a_params, null )
        {
        }
    }

}
