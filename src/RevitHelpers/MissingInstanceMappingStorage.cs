/*
 * Defines a serializable exception type with the four usual constructors, each passing its
 * arguments unchanged to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace RevitModelingHost.RevitHelpers
{
    [Serializable]
    internal class MissingInstanceMappingStorage : Exception
    {
        public MissingInstanceMappingStorage()
        {
        }

        public MissingInstanceMappingStorage(string message) : base(message)
        {
        }

        public MissingInstanceMappingStorage(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor that lets the Serializable attribute rebuild an instance
        /// through the base class.
        /// </summary>
        protected MissingInstanceMappingStorage(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
