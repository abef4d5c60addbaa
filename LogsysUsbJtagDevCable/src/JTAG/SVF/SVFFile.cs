#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

#endregion

namespace JTAG.SVF
{
    /// <summary>
    /// SVFFile reads a Serial Vector Format (SVF) file and plays it on a JTAG chain
    /// through the IJTAG interface.
    /// </summary>
    /// <remarks>
    /// Supported statements: ENDIR, ENDDR, STATE, HIR, HDR, TIR, TDR, SIR, SDR, RUNTEST,
    /// FREQUENCY and TRST. PIO and PIOMAP are not supported.
    /// </remarks>
    public class SVFFile
    {
        #region Private Types

        /// <summary>
        /// A statement of the file: its tokens (keywords in upper case, a hex value as
        /// "(" followed by its digits) and the line it starts on.
        /// </summary>
        private class Statement
        {
            /// <summary>
            /// Keywords are upper-cased; a hex value is kept as "(" plus its digits, without the
            /// closing ")".
            /// </summary>
            public List<string> Tokens = new List<string>();
            /// <summary>
            /// Line of the first token, used in error messages.
            /// </summary>
            public int Line;
        }

        /// <summary>
        /// The values kept from the previous HIR/HDR/TIR/TDR/SIR/SDR statement.
        /// </summary>
        private class ScanValues
        {
            /// <summary>
            /// -1 never equals a parsed length, since lengths are never negative, so the first scan
            /// of each kind never reuses values.
            /// </summary>
            public int Length = -1;
            public byte[] Tdi;
            public byte[] Mask;
            public byte[] Smask;
        }

        #endregion

        #region Private Constants

        /// <summary>
        /// SVF state names in TAPControllerState order.
        /// </summary>
        private static readonly string[] stateNames = new string[]
        {
            "RESET", "IDLE", "DRSELECT", "DRCAPTURE", "DRSHIFT", "DREXIT1", "DRPAUSE", "DREXIT2",
            "DRUPDATE", "IRSELECT", "IRCAPTURE", "IRSHIFT", "IREXIT1", "IRPAUSE", "IREXIT2", "IRUPDATE"
        };

        /// <summary>
        /// Scan statements, in the order of the scanValues array.
        /// </summary>
        private static readonly string[] scanCommands = new string[] { "HIR", "HDR", "TIR", "TDR", "SIR", "SDR" };

        /// <summary>
        /// Maximum length of the statement text in error messages.
        /// </summary>
        private const int MaxStatementTextLength = 80;

        #endregion

        #region Private Variables

        // Statements read by Load
        private List<Statement> statements = new List<Statement>();

        // Player state used by Process
        private ScanValues[] scanValues;
        private TAPControllerState runState;
        private TAPControllerState runEndState;

        #endregion

        #region Public Events

        /// <summary>
        /// Raised by Process as the statements are done, with the progress in percent.
        /// </summary>
        public event SVFProgressEventDelegate ProgressChanged;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new, empty SVFFile object.
        /// </summary>
        public SVFFile()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads the statements of an SVF file (the stream is read to its end and left open).
        /// </summary>
        /// <param name="stream">Stream holding the SVF text.</param>
        /// <exception cref="ArgumentNullException">stream is null.</exception>
        /// <exception cref="SVFException">The text cannot be split into statements.</exception>
        public void Load(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            string text;
            // Byte order marks are detected, and leaveOpen is true so the caller still owns the
            // stream.
            using (StreamReader reader = new StreamReader(stream, Encoding.ASCII, true, 4096, true))
            {
                text = reader.ReadToEnd();
            }

            List<Statement> list = new List<Statement>();
            Statement statement = new Statement();
            StringBuilder token = new StringBuilder();
            int line = 1;

            // Runs one position past the end with a '\n' in its place, so a token at the very end
            // of the text is still flushed.
            for (int i = 0; i <= text.Length; i++)
            {
                char c = (i < text.Length) ? text[i] : '\n';
                // A single '/' is an ordinary token character; only "//" or '!' starts a comment.
                bool comment = (c == '!') || (c == '/' && i + 1 < text.Length && text[i + 1] == '/');

                // End of a token...
                if (comment || c == ';' || c == '(' || char.IsWhiteSpace(c))
                {
                    if (token.Length > 0)
                    {
                        if (statement.Tokens.Count == 0)
                            statement.Line = line;
                        statement.Tokens.Add(token.ToString().ToUpperInvariant());
                        token.Length = 0;
                    }
                }

                if (comment)
                {
                    // Stops before the '\n', so the next iteration still counts the line.
                    while (i + 1 < text.Length && text[i + 1] != '\n')
                        i++;
                }
                else if (c == ';')
                {
                    // Empty statements are skipped...
                    if (statement.Tokens.Count > 0)
                        list.Add(statement);
                    statement = new Statement();
                }
                else if (c == '(')
                {
                    // Hex value: digits up to ')', whitespace and line breaks dropped...
                    if (statement.Tokens.Count == 0)
                        throw new SVFException(String.Format("SVF statement starts with '(' (line {0}).", line), null);
                    token.Append('(');
                    // The loop ends with i on the ')', which the outer loop then steps over.
                    for (i++; i < text.Length && text[i] != ')'; i++)
                    {
                        if (text[i] == '\n')
                            line++;
                        if (!char.IsWhiteSpace(text[i]))
                            token.Append(text[i]);
                    }
                    if (i >= text.Length)
                        throw new SVFException(String.Format("Missing ')' in SVF statement {0} (line {1}).", list.Count + 1, statement.Line), null);
                    statement.Tokens.Add(token.ToString());
                    token.Length = 0;
                }
                else if (c == '\n')
                {
                    line++;
                }
                else if (!char.IsWhiteSpace(c))
                {
                    token.Append(c);
                }
            }

            // Tokens after the last ';' are an error; trailing whitespace and comments are not.
            if (statement.Tokens.Count > 0)
                throw new SVFException(String.Format("Missing ';' at the end of SVF statement {0} (line {1}).", list.Count + 1, statement.Line), null);

            // Assigned only after the whole text is parsed, so a failed Load leaves the earlier
            // statements in place.
            statements = list;
        }

        /// <summary>
        /// Carries out the loaded statements in order on an opened JTAG chain.
        /// </summary>
        /// <param name="jtag">Opened JTAG chain.</param>
        /// <exception cref="ArgumentNullException">jtag is null.</exception>
        /// <exception cref="SVFException">A statement cannot be read or carried out
        /// (the error of the JTAG chain, if any, is the InnerException).</exception>
        public void Process(IJTAG jtag)
        {
            if (jtag == null)
                throw new ArgumentNullException("jtag");

            // Initial player state...
            scanValues = new ScanValues[scanCommands.Length];
            for (int i = 0; i < scanValues.Length; i++)
                scanValues[i] = new ScanValues();
            runState = TAPControllerState.RunTestIdle;
            runEndState = TAPControllerState.RunTestIdle;

            int lastPercent = 0;
            OnProgressChanged(0);

            for (int i = 0; i < statements.Count; i++)
            {
                try
                {
                    Execute(jtag, statements[i].Tokens);
                }
                catch (Exception e) when (!(e is ThreadAbortException))
                {
                    throw new SVFException(String.Format("SVF statement {0} (line {1}) \"{2}\": {3}",
                        i + 1, statements[i].Line, Describe(statements[i]), e.Message), e);
                }

                // The long multiply keeps (i + 1) * 100 from overflowing. With 3 statements the
                // reports are 33, 66 and 100.
                int percent = (int) ((i + 1) * 100L / statements.Count);
                // Raised only when the whole percent changes, so there are at most 101 events
                // whatever the statement count.
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    OnProgressChanged(percent);
                }
            }

            // With no statements the loop never reports, so 0 is followed directly by 100.
            if (lastPercent != 100)
                OnProgressChanged(100);
        }

        #endregion

        #region Private Methods

        private void OnProgressChanged(int percent)
        {
            // Copied to a local so a handler removed between the check and the call cannot cause a
            // null call.
            SVFProgressEventDelegate handler = ProgressChanged;
            if (handler != null)
                handler(this, new SVFProgressEventArgs(percent));
        }

        /// <summary>
        /// Carries out one statement.
        /// </summary>
        private void Execute(IJTAG jtag, List<string> tokens)
        {
            // tokens[0] always exists: Load never keeps a statement with no tokens.
            int scanIndex = Array.IndexOf(scanCommands, tokens[0]);
            if (scanIndex >= 0)
            {
                Scan(jtag, scanIndex, tokens);
                return;
            }

            switch (tokens[0])
            {
                case "ENDIR":
                    Check(tokens.Count == 2, "Invalid number of parameters.");
                    jtag.IREndState = ParseStableState(tokens[1]);
                    break;
                case "ENDDR":
                    Check(tokens.Count == 2, "Invalid number of parameters.");
                    jtag.DREndState = ParseStableState(tokens[1]);
                    break;
                case "STATE":
                    State(jtag, tokens);
                    break;
                case "RUNTEST":
                    RunTest(jtag, tokens);
                    break;
                case "FREQUENCY":
                    // FREQUENCY without a value goes back to the default TCK frequency.
                    if (tokens.Count == 1)
                    {
                        jtag.SetDefaultTCKFrequency();
                        break;
                    }
                    Check(tokens.Count == 3 && tokens[2] == "HZ", "FREQUENCY value HZ expected.");
                    jtag.TCKFrequency = ParseReal(tokens[1]);
                    break;
                case "TRST":
                    // The cable has no TRST line, so OFF, Z and ABSENT need nothing done. ON resets
                    // the TAP controller by the spec; it is done by TMS ones (Test-Logic-Reset)
                    // instead, so that the TAP controller is where the file expects it.
                    Check(tokens.Count == 2 && Array.IndexOf(new string[] { "ON", "OFF", "Z", "ABSENT" }, tokens[1]) >= 0,
                        "Invalid TRST mode.");
                    if (tokens[1] == "ON")
                        jtag.ResetTAPController();
                    break;
                default:
                    throw new FormatException("Unknown or unsupported statement.");
            }
        }

        /// <summary>
        /// STATE [pathstate ...] stable_state
        /// </summary>
        private void State(IJTAG jtag, List<string> tokens)
        {
            Check(tokens.Count >= 2, "Missing state.");
            // Every token after STATE is a state; the intermediate ones may be any state, but the
            // last one must be stable.
            int[] path = new int[tokens.Count - 1];
            for (int i = 0; i < path.Length - 1; i++)
                path[i] = (int) ParseState(tokens[i + 1]);
            path[path.Length - 1] = (int) ParseStableState(tokens[tokens.Count - 1]);

            // A lone state is reached by the chain's own default path.
            if (path.Length == 1)
            {
                jtag.SetTAPControllerState((TAPControllerState) path[0]);
            }
            else
            {
                // A path starting with RESET is taken from any state: TMS ones lead there.
                if (path[0] == (int) TAPControllerState.TestLogicReset &&
                    TAPController.GetStateMatrixElement((int) jtag.CurrentState, path[0]) == 0xFF)
                {
                    // Done only when no single clock leads to RESET from the current state, so the
                    // path can then start from RESET.
                    jtag.SetTAPControllerState(TAPControllerState.TestLogicReset);
                }
                jtag.SetTAPControllerState(path);
            }
        }

        /// <summary>
        /// HIR/HDR/TIR/TDR/SIR/SDR length [TDI (tdi)] [TDO (tdo)] [MASK (mask)] [SMASK (smask)]
        /// </summary>
        private void Scan(IJTAG jtag, int scanIndex, List<string> tokens)
        {
            Check(tokens.Count >= 2, "Missing length.");
            // ParseInteger rejects negative and fractional lengths and caps them at int.MaxValue.
            int length = (int) ParseInteger(tokens[1], int.MaxValue);

            // Parameters...
            string[] names = new string[] { "TDI", "TDO", "MASK", "SMASK" };
            byte[][] values = new byte[names.Length][];
            // Parameters come as name/value pairs in any order, each at most once.
            for (int i = 2; i < tokens.Count; i += 2)
            {
                int index = Array.IndexOf(names, tokens[i]);
                Check(index >= 0 && values[index] == null, "Invalid or repeated parameter " + tokens[i] + ".");
                // Tokens are never empty, so [0] is safe; a value token always starts with '('.
                Check(i + 1 < tokens.Count && tokens[i + 1][0] == '(', "Missing value of " + tokens[i] + ".");
                values[index] = ParseHex(tokens[i + 1], length);
            }

            // Values left out are kept from the previous statement of the same kind if
            // the length is unchanged; otherwise MASK and SMASK are all ones.
            ScanValues previous = scanValues[scanIndex];
            // Kept TDI, MASK and SMASK were sized for the previous length, so they are reused only
            // when it matches.
            bool sameLength = (length == previous.Length);
            byte[] tdi = values[0] ?? (sameLength ? previous.Tdi : null);
            // TDO is never carried over: a statement without TDO checks nothing.
            byte[] tdo = values[1];
            byte[] mask = values[2] ?? (sameLength ? previous.Mask : AllOnes(length));
            byte[] smask = values[3] ?? (sameLength ? previous.Smask : AllOnes(length));
            // A zero length needs no TDI.
            Check(tdi != null || length == 0, "TDI is required.");
            // HIR, HDR, TIR and TDR (indexes 0 to 3) may be zero to drop the header or trailer;
            // SIR and SDR must shift at least one bit.
            Check(length > 0 || scanIndex < 4, "Length must be positive.");

            // Stored before mask is cleared below, so a statement without TDO does not lose the
            // MASK kept for later ones.
            previous.Length = length;
            previous.Tdi = tdi;
            previous.Mask = mask;
            previous.Smask = smask;

            // TDO is checked only where it is given...
            if (tdo == null)
                mask = null;
            // With a zero length nothing is shifted, so no buffers are passed.
            if (length == 0)
                tdi = tdo = mask = smask = null;

            switch (scanCommands[scanIndex])
            {
                case "HIR":
                    jtag.SetHIR(tdi, tdo, mask, smask, length);
                    break;
                case "HDR":
                    jtag.SetHDR(tdi, tdo, mask, smask, length);
                    break;
                case "TIR":
                    jtag.SetTIR(tdi, tdo, mask, smask, length);
                    break;
                case "TDR":
                    jtag.SetTDR(tdi, tdo, mask, smask, length);
                    break;
                default:
                    // In TDOMode.Read the chain returns TDO instead of checking it,
                    // so the read value is compared here.
                    bool compare = (tdo != null && jtag.TDOMode == TDOMode.Read);
                    // Otherwise tdo is passed to the chain as given.
                    byte[] tdoBuffer = compare ? new byte[tdo.Length] : tdo;

                    if (scanCommands[scanIndex] == "SIR")
                        jtag.ScanIR(tdi, 0, tdoBuffer, 0, mask, 0, smask, 0, length);
                    else
                        jtag.ScanDR(tdi, 0, tdoBuffer, 0, mask, 0, smask, 0, length, ScanDRMode.All);

                    if (compare)
                    {
                        for (int i = 0; i < tdo.Length; i++)
                        {
                            // mask is set whenever tdo is, and both are (length + 7) / 8 bytes.
                            // Padding bits above length are zero in mask, so they never fail the
                            // compare.
                            if (((tdoBuffer[i] ^ tdo[i]) & mask[i]) != 0)
                                throw new JTAGException("TDO mismatch.");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// RUNTEST [run_state] run_count run_clk [min_time SEC [MAXIMUM max_time SEC]] [ENDSTATE end_state]
        /// RUNTEST [run_state] min_time SEC [MAXIMUM max_time SEC] [ENDSTATE end_state]
        /// </summary>
        private void RunTest(IJTAG jtag, List<string> tokens)
        {
            int i = 1;
            int n = tokens.Count;
            bool runStateGiven = false;
            long count = 0;
            bool countGiven = false;
            bool sckGiven = false;
            double minTime = -1;

            // Numbers never match a state name, so a leading state name is always run_state.
            if (i < n && Array.IndexOf(stateNames, tokens[i]) >= 0)
            {
                runState = ParseStableState(tokens[i++]);
                runStateGiven = true;
            }
            // run_count is followed by TCK or SCK.
            if (i + 1 < n && (tokens[i + 1] == "TCK" || tokens[i + 1] == "SCK"))
            {
                // SCK is the system clock, which runs on its own: its count is left to min_time.
                long value = ParseInteger(tokens[i], long.MaxValue);
                countGiven = (tokens[i + 1] == "TCK");
                sckGiven = !countGiven;
                count = countGiven ? value : 0;
                i += 2;
            }
            if (i + 1 < n && tokens[i + 1] == "SEC")
            {
                minTime = ParseReal(tokens[i]);
                i += 2;
                // The maximum time is not enforced: exactly the minimum is waited.
                if (i < n && tokens[i] == "MAXIMUM")
                {
                    Check(i + 2 < n && tokens[i + 2] == "SEC", "MAXIMUM max_time SEC expected.");
                    // Parsed only to reject a malformed value.
                    ParseReal(tokens[i + 1]);
                    i += 3;
                }
            }
            if (i < n && tokens[i] == "ENDSTATE")
            {
                Check(i + 1 < n, "Missing end state.");
                runEndState = ParseStableState(tokens[i + 1]);
                i += 2;
            }
            else if (runStateGiven)
            {
                // Without ENDSTATE, a given run_state is also the end state; with neither, the end
                // state of the previous RUNTEST stays, as it is a field.
                runEndState = runState;
            }
            // Every token must be consumed; a leftover one is reported by name.
            Check(i == n, "Unexpected " + (i < n ? tokens[i] : "") + ".");
            Check(!sckGiven || minTime >= 0, "SCK clocks are not supported without a minimum time.");
            Check(countGiven || minTime >= 0, "Missing TCK count or time.");

            // The time is converted to TCK clocks (with a small tolerance for rounding)...
            if (minTime >= 0)
            {
                // Example: 1E-3 SEC at 1000000 Hz is 1000 clocks.
                double clocks = minTime * jtag.TCKFrequency;
                // The tolerance keeps a product such as 1000.0000000001 from rounding up to 1001.
                // When both a count and a time are given, the larger wins.
                count = Math.Max(count, (long) Math.Ceiling(clocks - clocks * 1e-9));
            }

            // A zero count only moves through run_state to the end state.
            if (count > 0)
            {
                jtag.RunTest(runState, count, runEndState);
            }
            else
            {
                jtag.SetTAPControllerState(runState);
                jtag.SetTAPControllerState(runEndState);
            }
        }

        /// <summary>
        /// Process wraps this FormatException into an SVFException naming the statement.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition)
                throw new FormatException(message);
        }

        private static TAPControllerState ParseState(string token)
        {
            int index = Array.IndexOf(stateNames, token);
            Check(index >= 0, "Invalid state " + token + ".");
            // stateNames follows TAPControllerState order, so the index is the state value.
            return (TAPControllerState) index;
        }

        private static TAPControllerState ParseStableState(string token)
        {
            TAPControllerState state = ParseState(token);
            // Only these four states may end a statement.
            Check(state == TAPControllerState.TestLogicReset || state == TAPControllerState.RunTestIdle ||
                state == TAPControllerState.PauseDR || state == TAPControllerState.PauseIR, token + " is not a stable state.");
            return state;
        }

        private static double ParseReal(string token)
        {
            double value;
            // The invariant culture makes "1.5E-3" parse whatever the system culture is. Negatives
            // are rejected, and NaN fails value >= 0.
            Check(double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                value >= 0 && !double.IsInfinity(value), "Invalid number " + token + ".");
            return value;
        }

        private static long ParseInteger(string token, long max)
        {
            double value = ParseReal(token);
            // Exponent forms such as "1E3" are accepted as integers; fractions are rejected.
            Check(value == Math.Floor(value) && value <= max, "Invalid integer " + token + ".");
            return (long) value;
        }

        /// <summary>
        /// Converts a hex value token ("(" and digits) to (length + 7) / 8 bytes, least
        /// significant byte first. Bits beyond the length must be zero.
        /// </summary>
        private static byte[] ParseHex(string token, int length)
        {
            Check(token.Length > 1, "Empty hex value.");
            // Example: a length of 10 gives 2 bytes; "(3FF" fits, but "(7FF" sets bit 10 and
            // fails. Leading zero digits beyond the length are allowed, since only set bits are
            // checked.
            byte[] data = new byte[(length + 7) / 8];
            int bit = 0;
            // Digits are read from the last, least significant one, four bits each.
            for (int i = token.Length - 1; i >= 1; i--, bit += 4)
            {
                if (!Uri.IsHexDigit(token[i]))
                    throw new FormatException("Invalid hex digit '" + token[i] + "'.");
                int digit = Uri.FromHex(token[i]);
                for (int b = 0; b < 4; b++)
                {
                    if ((digit & (1 << b)) == 0)
                        continue;
                    long position = (long) bit + b;
                    if (position >= length)
                        throw new FormatException("Hex value is longer than " + length + " bits.");
                    // Least significant bit first: bit 9 goes to byte 1 as 0x02.
                    data[position >> 3] |= (byte) (1 << (int) (position & 7));
                }
            }

            return data;
        }

        private static byte[] AllOnes(int length)
        {
            // Example: a length of 10 gives { 0xFF, 0x03 }; a length of 0 gives an empty array.
            byte[] data = new byte[(length + 7) / 8];
            for (int i = 0; i < data.Length; i++)
                data[i] = 0xFF;
            if (length % 8 != 0)
                data[data.Length - 1] = (byte) ((1 << (length % 8)) - 1);
            return data;
        }

        /// <summary>
        /// Gets the text of a statement for error messages, shortened if long.
        /// </summary>
        private static string Describe(Statement statement)
        {
            StringBuilder text = new StringBuilder();
            foreach (string token in statement.Tokens)
            {
                if (text.Length > 0)
                    text.Append(' ');
                text.Append(token);
                // Load dropped the ')' of hex values; it is put back for display.
                if (token[0] == '(')
                    text.Append(')');
                // Stops early so a huge hex value is not copied in full.
                if (text.Length > MaxStatementTextLength)
                    break;
            }
            text.Append(';');

            // Cut to MaxStatementTextLength characters, the last three being "...".
            if (text.Length > MaxStatementTextLength)
                return text.ToString(0, MaxStatementTextLength - 3) + "...";
            return text.ToString();
        }

        #endregion
    }
}
