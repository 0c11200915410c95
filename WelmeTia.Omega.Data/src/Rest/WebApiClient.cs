/*
 * Wraps HTTP calls to one base URL. Get, PutJson, PostJson and Del build a RestSharp request with
 * the stored headers, query parameters and an optional JSON body, run it on a new RestClient, and
 * turn the outcome into a WebApiResult, optionally logging the start and the result.
 * GetStreamAsync uses HttpWebRequest directly instead, so the caller receives the live response.
 * Both paths share the headers and the read/write timeout, which is 30 seconds until it is set.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using log4net;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Serializers;

namespace WelmeTia.Omega.Data.Rest
{
    public class WebApiClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WebApiClient));

        private static readonly TimeSpan DefaultReadWriteTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// This is an empty array when no headers are passed, or null if null is passed explicitly.
        /// Both request paths check for null and for an empty array.
        /// </summary>
        private readonly WebApiRequestHeader[] _requestHeaders;

        private readonly string _baseUrl;

        /// <summary>
        /// Null until the setter is called, so ReadWriteTimeout falls back to the default.
        /// </summary>
        private TimeSpan? _readWriteTimeout;

        public WebApiClient(string baseUrl, params WebApiRequestHeader[] requestHeaders)
        {
            if (baseUrl == null)
                throw new ArgumentNullException("baseUrl");

            _baseUrl = baseUrl;
            _requestHeaders = requestHeaders;
        }

        /// <summary>
        /// Read on every request, so a change applies to every request made afterwards.
        /// </summary>
        public TimeSpan ReadWriteTimeout
        {
            get { return _readWriteTimeout ?? DefaultReadWriteTimeout; }
            set { _readWriteTimeout = value; }
        }

        public WebApiResult Get(string resource, NameValueCollection queryParams = null, bool logRequest = false)
        {
            if (resource == null)
                throw new ArgumentNullException("resource");

            var request = GetRequest(resource, Method.GET, null, queryParams);

            if (logRequest)
                LogRequestStart(request);

            var requestResult = PerformApiRequest(request);

            if (logRequest)
                LogRequestResult(request, requestResult);

            return requestResult;
        }

        public WebApiStreamResult GetStreamAsync(string resource, NameValueCollection queryParams = null)
        {
            if (resource == null)
                throw new ArgumentNullException("resource");

            // This path does not use RestSharp, so the URL and query string are built by
            // GetRawRequestUrl.
            var request = WebRequest.CreateHttp(GetRawRequestUrl(resource, queryParams));
            // The same timeouts as the RestSharp client's.
            request.Timeout = request.ReadWriteTimeout = (int)ReadWriteTimeout.TotalMilliseconds;

            var headers = _requestHeaders;
            if (headers != null && headers.Length > 0)
            {
                for (var i = 0; i < headers.Length; i++)
                {
                    var header = headers[i];
                    request.Headers.Add(header.Name, header.Value);
                }
            }

            try
            {
                // On success the response is handed over unread. The returned WebApiStreamResult
                // owns it and must be disposed to release the connection.
                var response = (HttpWebResponse)request.GetResponse();
                return new WebApiStreamResult(response, WebApiResultType.Success, response.StatusCode, null);
            }
            catch (WebException exc)
            {
                // A WebException that has no response, such as a connection failure or a timeout,
                // produces a result with a null response and a StatusCode of 0.
                var response = (HttpWebResponse)exc.Response;
                var statusCode = response != null ? response.StatusCode : default(HttpStatusCode);
                return new WebApiStreamResult(response, WebApiResultType.Error, statusCode, exc.Message);
            }
        }

        public WebApiResult PutJson(string resource, object putData = null, NameValueCollection queryParams = null, bool logRequest = false)
        {
            if (resource == null)
                throw new ArgumentNullException("resource");

            var request = GetRequest(resource, Method.PUT, putData, queryParams);

            if (logRequest)
                LogRequestStart(request);

            var requestResult = PerformApiRequest(request);

            if (logRequest)
                LogRequestResult(request, requestResult);

            return requestResult;
        }

        public WebApiResult PostJson(string resource, object postData = null, NameValueCollection queryParams = null, bool logRequest = false)
        {
            if (resource == null)
                throw new ArgumentNullException("resource");

            var request = GetRequest(resource, Method.POST, postData, queryParams);

            if (logRequest)
                LogRequestStart(request);

            var requestResult = PerformApiRequest(request);

            if (logRequest)
                LogRequestResult(request, requestResult);

            return requestResult;
        }

        public WebApiResult Del(string resource, NameValueCollection queryParams = null, bool logRequest = false)
        {
            if (resource == null)
                throw new ArgumentNullException("resource");

            var request = GetRequest(resource, Method.DELETE, null, queryParams);

            if (logRequest)
                LogRequestStart(request);

            var requestResult = PerformApiRequest(request);

            if (logRequest)
                LogRequestResult(request, requestResult);

            return requestResult;
        }

        private WebApiResult PerformApiRequest(RestRequest request)
        {
            var restClient = GetRestClient();
            var response = restClient.Execute(request);
            // When ErrorException is set it takes precedence over the status code, and its message
            // becomes the error text.
            if (response.ErrorException != null)
            {
                return new WebApiResult(response.Content, WebApiResultType.Error, response.StatusCode, response.ErrorException.Message);
            }
            // Only 200 counts as success. Any other status, including 201 and 204, becomes an
            // Error result whose message is taken from the body.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return new WebApiResult(response.Content, WebApiResultType.Success, response.StatusCode, null);
            }

            var errorMessage = GetErrorMessageFromResponseContent(response.Content);
            return new WebApiResult(response.Content, WebApiResultType.Error, response.StatusCode, errorMessage);
        }

        /// <summary>
        /// Example: the body {"Message":"Bad","ExceptionMessage":"Boom"} yields "Bad - Boom" and
        /// {"message":"Bad"} yields "Bad". A body with neither key, or one that does not parse as a
        /// JSON object, yields the raw content.
        /// </summary>
        private string GetErrorMessageFromResponseContent(string content)
        {
            try
            {
                // Content might contain error message, parse it from here.
                var json = JObject.Parse(content);
                var message = json["Message"];
                if (message == null)
                    message = json["message"];
                if (message == null)
                    return content;
                var exceptionMessage = json["ExceptionMessage"] ?? json["exceptionMessage"];
                var error = exceptionMessage == null ? null : exceptionMessage.Value<string>();
                var main = message.Value<string>();

                return !string.IsNullOrEmpty(error) ? string.Format("{0} - {1}", main, error) : main;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("WebApiClient - Failed to get error message from rest response content {0}. Error {1}.",
                    content, ex.Message);
                return content;
            }

        }

        private RestRequest GetRequest(string resource, Method httpMethod, object bodyJsonData, NameValueCollection queryParams)
        {
            var request = new RestRequest(resource, httpMethod);
            // This is assigned before AddJsonBody, so the body added below is serialized with this
            // serializer.
            request.JsonSerializer = new RestSharpJsonNetSerializer();

            if (_requestHeaders != null && _requestHeaders.Length > 0)
            {
                for (var i = 0; i < _requestHeaders.Length; i++)
                {
                    var header = _requestHeaders[i];
                    request.AddHeader(header.Name, header.Value);
                }
            }

            if (queryParams != null && queryParams.Count > 0)
            {
                // Cast<string> enumerates the keys. For a key with several values the indexer
                // joins them with commas, so each key is sent once.
                foreach (var key in queryParams.Cast<string>())
                {
                    var value = queryParams[key];
                    request.AddQueryParameter(key, value);
                }
            }

            // Accept is always JSON, but Content-Type is added only when there is a body, so GET
            // and DELETE send none.
            request.AddHeader("Accept", "application/json");

            if (bodyJsonData != null)
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddJsonBody(bodyJsonData);
            }

            return request;
        }

        private string GetRawRequestUrl(string resource, NameValueCollection queryParams = null)
        {
            var url = _baseUrl;
            // Example: base "api" with resource "x" gives "api/x", and base "api/" gives the same
            // result without doubling the slash.
            url += _baseUrl.EndsWith("/") ? resource : "/" + resource;
            if (queryParams != null && queryParams.Count > 0)
            {
                // Only the values are URL-encoded and the keys are appended as given. Aggregate
                // needs at least one element, which the Count check above ensures.
                var queryString = queryParams.AllKeys
                    .Select(k => k + "=" + WebUtility.UrlEncode(queryParams[k]))
                    .Aggregate((s, e) => s + "&" + e);

                url += ("?" + queryString);
            }
            return url;
        }

        private static string ReadHttpResponseStream(Stream stream)
        {
            try
            {
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc);
                return null;
            }
        }

        private RestClient GetRestClient()
        {
            // Creating a new RestClient for each request means the current ReadWriteTimeout is
            // picked up every time.
            return new RestClient(_baseUrl)
            {
                // Set timeout with separate properties!
                ReadWriteTimeout = (int)ReadWriteTimeout.TotalMilliseconds,
                Timeout = (int)ReadWriteTimeout.TotalMilliseconds
            };
        }

        private void LogRequestStart(RestRequest request)
        {
            Log.InfoFormat("AK2 REQUEST START - {0} - {1}", request.Method, request.Resource);
        }

        private void LogRequestResult(RestRequest request, WebApiResult requestResult)
        {
            // Both outcomes are logged at info level with the raw response body appended; a
            // failure also includes the error message.
            if (requestResult.StatusCode == HttpStatusCode.OK)
            {
                Log.InfoFormat("AK2 REQUEST FINISHED - {0} - {1} - {2} - OK\n{3}", request.Method, request.Resource,
                    (int)requestResult.StatusCode, requestResult.GetRawStringResponse());
            }
            else
            {
                Log.InfoFormat("AK2 REQUEST FAILED! - {0} - {1} - {2} - {3}\n{4}", request.Method, request.Resource,
                (int)requestResult.StatusCode, requestResult.ErrorMessage, requestResult.GetRawStringResponse());
            }
        }
    }
}
