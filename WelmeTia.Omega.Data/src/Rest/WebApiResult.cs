/*
 * Holds the raw body, outcome, status code and error text of one REST call, and converts the body
 * into typed or JSON objects on request. The body is parsed on every call rather than cached, so
 * repeated calls parse it again.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelmeTia.Omega.Data.Rest
{
    public class WebApiResult
    {
        /// <summary>
        /// A body that is null, or the literal text null in any letter case, counts as no content.
        /// Typed reads then return the type's default value, and the JSON getters return null.
        /// </summary>
        private const string NullResponse = "null";

        private readonly string _responseContent;

        public WebApiResultType ResultType { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
        public string ErrorMessage { get; private set; } 

        public WebApiResult(string responseContent, WebApiResultType resultType, HttpStatusCode statusCode, string errorMessage)
        {
            _responseContent = responseContent;
            ResultType = resultType;
            StatusCode = statusCode;
            ErrorMessage = errorMessage;
        }

        public TResponse GetResponseContent<TResponse>()
        {
            if (_responseContent == null || string.Equals(_responseContent, NullResponse, StringComparison.InvariantCultureIgnoreCase))
            {
                return default(TResponse);
            }
            // Invalid JSON, or JSON that does not fit TResponse, throws from the deserializer
            // because nothing here catches it.
            return JsonConvert.DeserializeObject<TResponse>(_responseContent);
        }

        public JObject GetJsonObject()
        {
            if (_responseContent == null || string.Equals(_responseContent, NullResponse, StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }
            // This throws when the body is a JSON array or any other non-object; GetJsonArray
            // handles arrays.
            return JObject.Parse(_responseContent);
        }

        public JArray GetJsonArray()
        {
            if (_responseContent == null || string.Equals(_responseContent, NullResponse, StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }
            return JArray.Parse(_responseContent);
        }

        public string GetRawStringResponse()
        {
            return _responseContent;
        }
    }
}
