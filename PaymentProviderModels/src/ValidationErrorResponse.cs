using System.Runtime.Serialization;
using UnityEngine.Scripting;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// A problem document describing a request that failed validation.
    /// </summary>
    [Preserve]
    [DataContract(Name = "validation-error-response")]
    internal class ValidationErrorResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValidationErrorResponse" /> class.
        /// </summary>
        /// <param name="type">The problem type (required).</param>
        /// <param name="title">A short summary of the problem.</param>
        /// <param name="status">The HTTP status code.</param>
        /// <param name="detail">An explanation of this occurrence of the problem.</param>
        [Preserve]
        public ValidationErrorResponse(string type, string title = default(string), int status = default(int), string detail = default(string))
        {
            this.Type = type;
            this.Title = title;
            this.Status = status;
            this.Detail = detail;
        }

        /// <summary>
        /// The problem type
        /// </summary>
        [Preserve]
        [DataMember(Name = "type", IsRequired = true, EmitDefaultValue = true)]
        public string Type { get; }

        /// <summary>
        /// A short summary of the problem
        /// </summary>
        [Preserve]
        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title { get; }

        /// <summary>
        /// The HTTP status code
        /// </summary>
        [Preserve]
        [DataMember(Name = "status", EmitDefaultValue = false)]
        public int Status { get; }

        /// <summary>
        /// An explanation of this occurrence of the problem
        /// </summary>
        [Preserve]
        [DataMember(Name = "detail", EmitDefaultValue = false)]
        public string Detail { get; }
    }
}
