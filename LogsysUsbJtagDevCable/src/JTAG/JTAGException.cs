#region Using Directives

using System;

#endregion

namespace JTAG
{
    /// <summary>
    /// The exception that is thrown when a JTAG operation fails.
    /// </summary>
    public class JTAGException : Exception
    {
        #region Constructors

        /// <summary>
        /// Creates a new JTAGException object with the specified error message.
        /// </summary>
        /// <param name="message">Error message.</param>
        public JTAGException(string message)
            : base(message)
        {
        }

        #endregion
    }
}
