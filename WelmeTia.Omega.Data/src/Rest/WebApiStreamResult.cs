/*
 * Carries the outcome of a streamed GET together with the open HTTP response, whose body the
 * caller reads through GetResponseStream. Disposing releases the response and can be repeated
 * without effect, and after disposal asking for the stream throws ObjectDisposedException.
 */
using System;
using System.IO;
using System.Net;

namespace WelmeTia.Omega.Data.Rest
{
    public sealed class WebApiStreamResult : IDisposable
    {
        private HttpWebResponse _response;

        private bool _disposed;

        public WebApiResultType ResultType { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
        public string ErrorMessage { get; private set; } 

        public WebApiStreamResult(HttpWebResponse response, WebApiResultType resultType, HttpStatusCode statusCode, string errorMessage)
        {
            _response = response;
            ResultType = resultType;
            StatusCode = statusCode;
            ErrorMessage = errorMessage;
        }

        public Stream GetResponseStream()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(typeof(WebApiStreamResult).Name);
            }

            // The stream belongs to the response, so it can only be read until Dispose is called.
            return _response.GetResponseStream();
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                if (_response != null)
                {
                    _response.Dispose();
                    // Clearing the reference and setting the flag below make any later Dispose
                    // call do nothing.
                    _response = null;
                }

                _disposed = true;
            }
        }
    }
}
