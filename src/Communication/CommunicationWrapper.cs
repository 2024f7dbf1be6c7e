/*
 * Wraps a RestSharp client and one reusable request to call a JSON web API. Json.NET serializes
 * request bodies and deserializes replies into the caller's type. Public Get, Post and PostAsync
 * methods set the shared request's resource, and sometimes its timeout, then hand off to private
 * helpers that set the HTTP method, attach a JSON body and execute; synchronous calls run
 * ValidateResponseStatus before deserializing. Because the client and request live in fields,
 * settings made by one call stay on the request for the next call on the same instance. Failed
 * synchronous calls surface as a plain Exception whose message is JSON built from the nested
 * detail classes.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace POSPrintingQueue.Communication
{
    public class CommunicationWrapper
    {
        #region Fields
        /// <summary>
        /// Created once per instance; RestSharp joins its base URL with each call's Resource.
        /// </summary>
        private RestClient _client;
        /// <summary>
        /// Shared by every call on this instance, since nothing recreates or resets it: headers are
        /// set once in the constructor, and Resource, Method and Timeout carry over from one call
        /// to the next.
        /// </summary>
        private RestRequest _request;
        /// <summary>
        /// Used as the message when no HTTP status came back and RestSharp supplied no error text
        /// of its own.
        /// </summary>
        private string _UndefinedErrorText = "Unable to connect to Lordalia server";
        #endregion

        #region Constructors
        /// <summary>
        /// Every request from a wrapper built this way carries the venue ID as an x-VenueID header,
        /// alongside the JSON content type.
        /// </summary>
        public CommunicationWrapper( string pURL,int pVenueID)
        {
            _client = new RestClient( pURL );
            setClientTimeout( _client );
            _request = new RestRequest();
            _request.AddHeader( "Content-Type", "application/json; charset=utf-8" );
            _request.AddHeader( "x-VenueID", pVenueID.ToString() );
            _request.RequestFormat = DataFormat.Json;
        }

        /// <summary>
        /// A null pCommonHeaders adds no custom headers; otherwise each pair becomes a header on
        /// the shared request, added before the JSON Content-Type.
        /// </summary>
        public CommunicationWrapper( string pURL, Dictionary<string, string> pCommonHeaders = null )
        {
            _client = new RestClient( pURL );
            setClientTimeout( _client );
            _request = new RestRequest();
            if( pCommonHeaders != null )
            {
                foreach( var _Name in pCommonHeaders.Keys )
                {
                    var _Value = string.Empty;
                    // The key comes from Keys of the same dictionary, so the lookup always
                    // succeeds and every entry is added.
                    if( pCommonHeaders.TryGetValue( _Name, out _Value ) )
                    {
                        _request.AddHeader( _Name, _Value );
                    }
                }
            }
            _request.AddHeader( "Content-Type", "application/json; charset=utf-8" );
            _request.RequestFormat = DataFormat.Json;
        }
        #endregion

        #region Private Methods
        private void setClientTimeout( RestClient pClient )
        {
            // 1200000 milliseconds is 20 minutes, the client-wide limit applied by both
            // constructors.
            pClient.Timeout = 1200000;
        }
        #endregion

        #region Get
        /// <summary>
        /// Uses a fixed 100000 ms (100 second) request timeout, overwriting any timeout a previous
        /// call left on the shared request.
        /// </summary>
        public T Get<T>( string endpoint )
        {
            _request.Resource = endpoint;
            _request.Timeout = 100000;
            return GetInternal<T>();
        }

        /// <summary>
        /// The caller's timeout, in milliseconds, stays on the shared request afterwards and so
        /// also applies to later Post calls that do not set their own.
        /// </summary>
        public T Get<T>( string endpoint, int timeout )
        {
            _request.Resource = endpoint;
            _request.Timeout = timeout;
            return GetInternal<T>();
        }


        /// <summary>
        /// Interface method, post the object to Post on the web service or web api
        /// </summary>
        /// <param name="pEndpoint"></param>
        /// <param name="pData"></param>
        /// <returns></returns>
        public T Post<T>( string pEndpoint, object pData )
        {
            // Does not touch Timeout, so the request runs with whatever timeout the last Get,
            // timed Post or async call left on this instance.
            _request.Resource = pEndpoint;
            return PostInternal<T>( pData );
        }

        public T Post<T>( string pEndpoint, object pData, int timeout )
        {
            _request.Resource = pEndpoint;
            _request.Timeout = timeout;
            return PostInternal<T>( pData );
        }

        /// <summary>
        /// Chosen only when the argument's static type is exactly List&lt;object&gt;; a
        /// List&lt;string&gt;, for example, binds to the object overload instead, and both
        /// serialize to a JSON array.
        /// </summary>
        public T Post<T>( string pEndpoint, List<object> pData )
        {
            _request.Resource = pEndpoint;
            return PostInternal<T>( pData );
        }
        #endregion

        #region Async
        /// <summary>
        /// Create a GET request for query without waiting for a response
        /// </summary>
        public void GetAsync( string pEndpoint )
        {
            // The method and timeout are set inside GetAsyncInternal; this call returns before the
            // server answers.
            _request.Resource = pEndpoint;
            GetAsyncInternal();
        }

        /// <summary>
        /// Create a POST request for query without waiting for a response
        /// </summary>
        public void PostAsync( string pEndpoint, object pData )
        {
            // Unlike GetAsync, no timeout is set here or in the object helper, so the carried-over
            // request timeout applies.
            _request.Resource = pEndpoint;
            PostAsyncInternal( pData );
        }

        public void PostAsync( string pEndpoint, List<object> pData )
        {
            _request.Resource = pEndpoint;
            PostAsyncInternal( pData );
        }
        #endregion

        #region GetMethods
        /// <summary>
        /// Internal interface method for Lordalia POS Web Api use
        /// Does a 'GET' request for a list of objects.  Communication is done through serialized JSON strings
        ///  which are then deserialized into the generic list of objects. RestSharp data deserializer doesnt work with generics
        ///  so the JSON string is done manually
        /// </summary>
        /// <returns></returns>
        private T GetInternal<T>()
        {
            // Method must be set on every call because the shared request may still carry POST,
            // PUT or DELETE from an earlier call.
            _request.Method = Method.GET;

            //non async version
            IRestResponse _response = _client.Execute( _request );
            // Throws for anything but a successful 200, so deserialization only runs on accepted
            // replies.
            ValidateResponseStatus( _response );
            return JsonConvert.DeserializeObject<T>( _response.Content );
        }
        #endregion

        #region Delete Methods
        /// <summary>
        /// Sends the object as a JSON body with DELETE; unlike the other synchronous helpers it
        /// does not call ValidateResponseStatus and throws only when the status is 0.
        /// </summary>
        private void Delete<T>( object toDelete )
        {
            _request.Method = Method.DELETE;
            _request.AddParameter( CreateParameter( toDelete ) );
            IRestResponse _response = _client.Execute( _request );
            if( Convert.ToInt32( _response.StatusCode ) == 0 )
            {
                throw new EntryPointNotFoundException( _UndefinedErrorText );
            }
        }
        #endregion

        #region PostMethods
        /// <summary>
        /// Internal interface method for Lordalia POS Web Api use
        /// Does a 'POST' request for a request. Communication is done through serialized JSON strings
        ///  which are then deserialized into the generic object.
        /// </summary>
        /// <returns></returns>
        private T PostInternal<T>( object toPost )
        {
            _request.Method = Method.POST;
            _request.AddParameter( CreateParameter( toPost ) );
            IRestResponse _response = _client.Execute( _request );
            ValidateResponseStatus( _response );
            return JsonConvert.DeserializeObject<T>( _response.Content );
        }

        private T PostInternal<T>( List<object> toPost )
        {
            _request.Method = Method.POST;
            _request.AddParameter( CreateParameter( toPost ) );
            IRestResponse _response = _client.Execute( _request );
            ValidateResponseStatus( _response );
            return JsonConvert.DeserializeObject<T>( _response.Content );
        }
        #endregion

        #region PutMethods
        /// <summary>
        /// Runs a PUT with a JSON body and validates the status, but reads nothing back from the
        /// response.
        /// </summary>
        private void Put<T>( object toPut )
        {
            _request.Method = Method.PUT;
            _request.AddParameter( CreateParameter( toPut ) );
            IRestResponse _response = _client.Execute( _request );
            ValidateResponseStatus( _response );
        }
        #endregion

        #region Helper Methods
        private Parameter CreateParameter<T>( T paramObject )
        {
            // RestSharp uses the name of a RequestBody parameter as the body's content type, so
            // the name is application/json; the value is the object already serialized to a JSON
            // string by Json.NET.
            return new Parameter( "application/json", null, ParameterType.RequestBody )
            {
                Name = "application/json",
                Type = ParameterType.RequestBody,
                Value = JsonConvert.SerializeObject( paramObject )
            };
        }
        #endregion

        #region Async Helper Methods
        private void GetAsyncInternal()
        {
            _request.Method = Method.GET;
            _request.Timeout = 100000;
            // The empty callback discards the outcome: no status check, deserialization or
            // exception ever reaches the caller.
            _client.ExecuteAsync( _request, response =>
            {
                
            } );
        }

        private void PostAsyncInternal( object toPost )
        {
            _request.Method = Method.POST;
            _request.AddParameter( CreateParameter( toPost ) );
            _client.ExecuteAsync( _request, response =>
            {
                
            } );
        }

        private void PostAsyncInternal( List<object> toPost )
        {
            _request.Method = Method.POST;
            // Only this list overload sets a timeout, the same 100 second value used by Get.
            _request.Timeout = 100000;
            _request.AddParameter( CreateParameter( toPost ) );
            _client.ExecuteAsync( _request, response =>
            {
            } );
        }
        #endregion

        /// <summary>
        /// Check for errors in Web Api/Web Service and throw an exception
        /// </summary>
        /// <param name="pResponse">RestSharp response object - Ienumerable</param>
        private void ValidateResponseStatus( IRestResponse pResponse )
        {
            // Success needs both a status of exactly 200 and the extension check, so another 2xx
            // such as 204 No Content is still thrown as an error.
            if( pResponse.StatusCode == HttpStatusCode.OK && pResponse.IsSuccessful() )
            {
                return;
            }
            LordaliaExceptionDetails _Details = new LordaliaExceptionDetails();
            // RestSharp reports status 0 when no HTTP response arrived, such as a refused
            // connection or timeout; this is recorded as 400 BadRequest with RestSharp's error
            // text or the fallback message.
            if( Convert.ToInt32( pResponse.StatusCode ) == 0 )
            {
                //issue with code constuction
                LordaliaException _Error = new LordaliaException();
                _Error.Message = string.IsNullOrEmpty( pResponse.ErrorMessage ) ? _UndefinedErrorText : pResponse.ErrorMessage;
                _Details = new LordaliaExceptionDetails()
                {
                    Exception = _Error,
                    Type = HttpStatusCode.BadRequest.ToString(),
                    Code = (int)HttpStatusCode.BadRequest
                };
            }
            else if( !pResponse.IsSuccessful() || pResponse.StatusCode != HttpStatusCode.OK )
            {
                //issue with web api
                LordaliaException _Error = new LordaliaException();
                //Construct and throw lordalia error
                try
                {
                    // Only bodies containing "Message" are read as a server error object; others
                    // keep an empty LordaliaException.
                    if( pResponse.Content.Contains( "Message" ) )
                    {
                        // Example: a 500 reply with body {"Message":"Error"} fills Message; a body
                        // that fails to parse, or a null Content, lands in the catch below.
                        _Error = JsonConvert.DeserializeObject<LordaliaException>( pResponse.Content );
                    }
                }
                catch( Exception )
                {
                    // The raw body becomes the exception message directly, bypassing the JSON
                    // details wrapper.
                    throw new Exception( pResponse.Content );
                }
                // Type holds the enum name, for example ServiceUnavailable for 503, which callers
                // can match in the thrown message text.
                _Details = new LordaliaExceptionDetails()
                {
                    Exception = _Error,
                    Type = pResponse.StatusCode.ToString(),
                    Code = (int)pResponse.StatusCode
                };
            }
            // The message is the details serialized to JSON, e.g.
            // {"Exception":{...},"Type":"NotFound","Code":404}, so callers must search or parse
            // the message rather than catch a specific exception type.
            throw new Exception( JsonConvert.SerializeObject( _Details ) );
        }

        #region Nested Classes
        /// <summary>
        /// Serialized into the thrown exception's message: the server error, the status name and
        /// the numeric status code.
        /// </summary>
        public class LordaliaExceptionDetails
        {
            public LordaliaException Exception;
            public string Type;
            public int Code;
        }

        /// <summary>
        /// Json.NET fills fields whose names match keys in a server error body; unmatched keys are
        /// ignored and missing ones stay null.
        /// </summary>
        public class LordaliaException
        {
            public string Message;
            public string ExceptionMessage;
            public string ExceptionType;
            public string StackTrace;
            /// <summary>
            /// Nested error objects deserialize recursively into the same type.
            /// </summary>
            public LordaliaException InnerException;
        }
        #endregion
    }

    static class RestClientExtensions
    {
        public static bool IsSuccessful( this IRestResponse pResponse )
        {
            // True only for a status from 200 to 299 on a response RestSharp marked Completed; a
            // transport failure has status 0 and fails both tests.
            return ( (int)pResponse.StatusCode >= 200 && (int)pResponse.StatusCode <= 299 && pResponse.ResponseStatus == ResponseStatus.Completed );
        }
    }
}
