using System;
using System.Collections.Generic;

namespace IF.Api.Http.Abstractions
{
    /// <summary>A non-success answer from the API: its status, body and headers.</summary>
    public class ApiException : Exception
    {
        public ApiException(string message, int statusCode, string response,
            IReadOnlyDictionary<string, IEnumerable<string>> headers, Exception innerException = null)
            : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" +
                   (response == null ? "(null)" : response.Substring(0, Math.Min(response.Length, 512))), innerException)
        {
            StatusCode = statusCode;
            Response = response;
            Headers = headers;
        }

        public int StatusCode { get; }
        public string Response { get; }
        public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; }
    }

    /// <summary>An <see cref="ApiException"/> whose body was read as <typeparamref name="TResult"/>.</summary>
    public class ApiException<TResult> : ApiException
    {
        public ApiException(string message, int statusCode, string response,
            IReadOnlyDictionary<string, IEnumerable<string>> headers, TResult result, Exception innerException = null)
            : base(message, statusCode, response, headers, innerException)
        {
            Result = result;
        }

        public TResult Result { get; }
    }

    /// <summary>RFC 9457 problem details, as the API reports its errors.</summary>
    public class ProblemDetails
    {
        public string Type { get; set; }
        public string Title { get; set; }
        public int? Status { get; set; }
        public string Detail { get; set; }
        public string Instance { get; set; }

        /// <summary>The members beyond the standard ones, such as the API's own "code".</summary>
        [System.Text.Json.Serialization.JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; }
    }

    /// <summary>Where the API is and the bearer token its clients send.</summary>
    public class ApiClientConfiguration
    {
        public string BaseUrl { get; set; }
        public string AccessToken { get; set; }
    }
}
