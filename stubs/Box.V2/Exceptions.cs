// Stand-in for the Box SDK's exceptions (Box.V2.Exceptions): a refused request and its HTTP status.
using System;
using System.Net;

namespace Box.V2.Exceptions
{
    public class BoxException : Exception
    {
        public BoxException(HttpStatusCode status_code, string message) : base(message)
        {
            StatusCode = status_code;
        }

        public HttpStatusCode StatusCode { get; }
    }

    /// <summary>Thrown when a request is still refused after one new session was asked for.</summary>
    public class BoxSessionInvalidatedException : BoxException
    {
        public BoxSessionInvalidatedException(string message) : base(HttpStatusCode.Unauthorized, message) { }
    }
}
