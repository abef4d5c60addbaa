#region Using Directives

using System;

#endregion

namespace JTAG.SVF
{
    /// <summary>
    /// The exception that is thrown when an SVF statement cannot be read or carried out.
    /// The message names the statement; the original error, if any, is the InnerException.
    /// </summary>
    public class SVFException : Exception
    {
        #region Constructors

        /// <summary>
        /// Creates a new SVFException object.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="innerException">The exception that caused the error (can be null).</param>
        public SVFException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion
    }
}
