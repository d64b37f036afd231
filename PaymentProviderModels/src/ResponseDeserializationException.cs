using System;

namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// Thrown when a response body cannot be read into the expected type.
    /// </summary>
    internal class ResponseDeserializationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseDeserializationException" /> class.
        /// </summary>
        /// <param name="message">What went wrong.</param>
        public ResponseDeserializationException(string message) : base(message)
        {
        }
    }
}
