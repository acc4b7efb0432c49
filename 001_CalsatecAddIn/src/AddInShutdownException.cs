using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;

namespace Calsatec.AddIn
{
    /// <summary>
    /// The exception that is thrown when an error occurs during add-in shutdown.
    /// </summary>
    [Serializable()]
    public class AddInShutdownException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddInShutdownException"/> class. 
        /// </summary>
		public AddInShutdownException(): base() 
		{}
		
        /// <summary>
        /// Initializes a new instance of the <see cref="AddInShutdownException"/> class.
        /// </summary>
        /// <param name="message">The string that describes this exception.</param>
		public AddInShutdownException(string message): base(message) 
		{}
		
        /// <summary>
        /// Initializes a new instance of the <see cref="AddInShutdownException"/> class.
        /// </summary>
        /// <param name="message">The string that describes this exception.</param>
        /// <param name="innerException">The original exception.</param>
		public AddInShutdownException(string message, Exception innerException): base(message, innerException)
		{}

        /// <summary>
        /// Initializes a new instance of the <see cref="AddInShutdownException"/> class from serialized data.
        /// </summary>
        /// <param name="info">The data structure that contains the serialized information.</param>
        /// <param name="context">The context that specifies the source for this serialization operation.</param>
		protected AddInShutdownException(SerializationInfo info, StreamingContext context): base(info, context)
		{}
	}
}
