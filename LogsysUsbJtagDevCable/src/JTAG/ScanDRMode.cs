namespace JTAG
{
    /// <summary>
    /// Specifies which part of a data register scan is done, so that a long scan can be
    /// split into several calls.
    /// </summary>
    public enum ScanDRMode
    {
        /// <summary>
        /// Complete scan: state transition to Shift-DR, header, data, trailer and state
        /// transition to the DR end state.
        /// </summary>
        All,

        /// <summary>
        /// First part: state transition to Shift-DR, header and data; the TAP controller
        /// stays in Shift-DR.
        /// </summary>
        Header,

        /// <summary>
        /// Middle part: data only; the TAP controller stays in Shift-DR.
        /// </summary>
        Data,

        /// <summary>
        /// Last part: data, trailer and state transition to the DR end state.
        /// </summary>
        Trailer
    }
}
