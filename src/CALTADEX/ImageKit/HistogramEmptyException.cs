/*
 * Declares a distinct exception type that offers the usual Exception constructors, so callers can
 * catch it apart from other exceptions.
 */
using System;
using System.Runtime.Serialization;

namespace CALTADEX.ImageKit
{
    [Serializable]
    public class HistogramEmptyException : Exception
    {
        public HistogramEmptyException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public HistogramEmptyException() : base()
        {
        }

        public HistogramEmptyException(string message) : base(message)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data through the base constructor, matching the
        /// Serializable attribute.
        /// </summary>
        protected HistogramEmptyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
