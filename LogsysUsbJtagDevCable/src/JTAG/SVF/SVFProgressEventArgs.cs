#region Using Directives

using System;

#endregion

namespace JTAG.SVF
{
    /// <summary>
    /// Represents the method that handles the ProgressChanged event of an SVFFile.
    /// </summary>
    /// <param name="sender">The SVFFile object.</param>
    /// <param name="e">Event data.</param>
    public delegate void SVFProgressEventDelegate(object sender, SVFProgressEventArgs e);

    /// <summary>
    /// Event data of the ProgressChanged event of an SVFFile.
    /// </summary>
    public class SVFProgressEventArgs : EventArgs
    {
        #region Private Variables

        /// <summary>
        /// As raised by SVFFile, the values rise from 0 to 100, each reported at most once per
        /// Process call.
        /// </summary>
        private int percent;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the progress in percent (0..100).
        /// </summary>
        public int Percent
        {
            get
            {
                return percent;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new SVFProgressEventArgs object.
        /// </summary>
        /// <param name="percent">Progress in percent (0..100).</param>
        public SVFProgressEventArgs(int percent)
        {
            this.percent = percent;
        }

        #endregion
    }
}
