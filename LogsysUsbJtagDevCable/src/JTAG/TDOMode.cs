namespace JTAG
{
    /// <summary>
    /// Specifies what happens with TDO during a scan.
    /// </summary>
    public enum TDOMode
    {
        /// <summary>
        /// TDO is read back from the chain and returned in the tdo array of the scan
        /// (the expected values and the mask are not used).
        /// </summary>
        Read,

        /// <summary>
        /// The tdo array holds the expected TDO values, which are written to the cable
        /// together with the mask; the cable compares them with the actual TDO and the
        /// scan throws a <see cref="JTAGException"/> on a mismatch.
        /// </summary>
        ReadWrite
    }
}
