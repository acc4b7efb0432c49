/*
 * Declares a serializable exception with no state of its own; every constructor passes its
 * arguments unchanged to the matching Exception constructor.
 */
namespace Calsatec.AddIn
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class AddInActivationException : Exception {
        // Methods
        public AddInActivationException() {
        }

        public AddInActivationException(string message) : base(message) {
        }

        public AddInActivationException(string message, Exception innerException) : base(message, innerException) {
        }

        /// <summary>
        /// Deserialization constructor, which rebuilds the exception from stored serialization
        /// data.
        /// </summary>
        protected AddInActivationException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }
}
