using System;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// A wrapper that holds one of several possible schema types.
    /// </summary>
    internal interface IOneOf
    {
        /// <summary>
        /// Gets the actual type of the wrapped object.
        /// </summary>
        Type Type { get; }
    }
}
