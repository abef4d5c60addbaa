#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace JTAG
{
    /// <summary>
    /// TAPController describes the IEEE 1149.1 TAP controller state machine: the TMS value
    /// of each single-clock transition and the default (shortest) state paths.
    /// </summary>
    public static class TAPController
    {
        #region Private Constants

        /// <summary>
        /// Number of TAP controller states.
        /// </summary>
        private const int StateCount = 16;

        /// <summary>
        /// Next state for TMS = 0, indexed by the current state.
        /// </summary>
        private static readonly int[] nextStateTMS0 = new int[]
        {
            (int) TAPControllerState.RunTestIdle,   // TestLogicReset
            (int) TAPControllerState.RunTestIdle,   // RunTestIdle
            (int) TAPControllerState.CaptureDR,     // SelectDRScan
            (int) TAPControllerState.ShiftDR,       // CaptureDR
            (int) TAPControllerState.ShiftDR,       // ShiftDR
            (int) TAPControllerState.PauseDR,       // Exit1DR
            (int) TAPControllerState.PauseDR,       // PauseDR
            (int) TAPControllerState.ShiftDR,       // Exit2DR
            (int) TAPControllerState.RunTestIdle,   // UpdateDR
            (int) TAPControllerState.CaptureIR,     // SelectIRScan
            (int) TAPControllerState.ShiftIR,       // CaptureIR
            (int) TAPControllerState.ShiftIR,       // ShiftIR
            (int) TAPControllerState.PauseIR,       // Exit1IR
            (int) TAPControllerState.PauseIR,       // PauseIR
            (int) TAPControllerState.ShiftIR,       // Exit2IR
            (int) TAPControllerState.RunTestIdle    // UpdateIR
        };

        /// <summary>
        /// Next state for TMS = 1, indexed by the current state.
        /// </summary>
        private static readonly int[] nextStateTMS1 = new int[]
        {
            (int) TAPControllerState.TestLogicReset, // TestLogicReset
            (int) TAPControllerState.SelectDRScan,   // RunTestIdle
            (int) TAPControllerState.SelectIRScan,   // SelectDRScan
            (int) TAPControllerState.Exit1DR,        // CaptureDR
            (int) TAPControllerState.Exit1DR,        // ShiftDR
            (int) TAPControllerState.UpdateDR,       // Exit1DR
            (int) TAPControllerState.Exit2DR,        // PauseDR
            (int) TAPControllerState.UpdateDR,       // Exit2DR
            (int) TAPControllerState.SelectDRScan,   // UpdateDR
            (int) TAPControllerState.TestLogicReset, // SelectIRScan
            (int) TAPControllerState.Exit1IR,        // CaptureIR
            (int) TAPControllerState.Exit1IR,        // ShiftIR
            (int) TAPControllerState.UpdateIR,       // Exit1IR
            (int) TAPControllerState.Exit2IR,        // PauseIR
            (int) TAPControllerState.UpdateIR,       // Exit2IR
            (int) TAPControllerState.SelectDRScan    // UpdateIR
        };

        /// <summary>
        /// Value returned by GetStateMatrixElement when no single clock makes the transition.
        /// </summary>
        private const int NoTransition = 0xFF;

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the TMS value that takes the TAP controller from one state to another in
        /// one TCK clock.
        /// </summary>
        /// <param name="from">Current state (a TAPControllerState value).</param>
        /// <param name="to">Next state (a TAPControllerState value).</param>
        /// <returns>TMS value (0 or 1), or 0xFF if the transition takes more than one clock.</returns>
        /// <exception cref="ArgumentOutOfRangeException">from or to is not a valid state.</exception>
        public static int GetStateMatrixElement(int from, int to)
        {
            CheckState(from, "from");
            CheckState(to, "to");

            // The tables are indexed in TAPControllerState order, so a state value indexes them
            // directly.
            if (nextStateTMS0[from] == to)
                return 0;
            if (nextStateTMS1[from] == to)
                return 1;

            // Also returned for a state to itself unless that state loops on one TMS value. For
            // example, Exit1DR to Exit1DR gives 0xFF, while RunTestIdle to RunTestIdle gives 0.
            return NoTransition;
        }

        /// <summary>
        /// Gets the default (shortest) state path between two states. For the stable states
        /// these are the default paths of the SVF specification; Test-Logic-Reset is always
        /// reached by TMS ones.
        /// </summary>
        /// <param name="from">Current state.</param>
        /// <param name="to">End state.</param>
        /// <returns>The states walked as int values, the current and the end state included
        /// (a single element if from equals to).</returns>
        /// <exception cref="ArgumentOutOfRangeException">from or to is not a valid state.</exception>
        public static int[] GetDefaultStatePath(TAPControllerState from, TAPControllerState to)
        {
            CheckState((int) from, "from");
            CheckState((int) to, "to");

            // Breadth-first search from the current state...
            int[] previous = new int[StateCount];
            for (int i = 0; i < StateCount; i++)
                previous[i] = -1;
            // from is its own predecessor, which ends the walk back below and makes from equal to
            // to a one-element path.
            previous[(int) from] = (int) from;

            Queue<int> queue = new Queue<int>();
            queue.Enqueue((int) from);
            // Stops as soon as to is found; every state can reach every other, so it is always
            // found.
            while (queue.Count > 0 && previous[(int) to] < 0)
            {
                int state = queue.Dequeue();
                // The order of the two tables decides which of two equally short paths is
                // returned.
                foreach (int next in new int[] { nextStateTMS0[state], nextStateTMS1[state] })
                {
                    if (previous[next] < 0)
                    {
                        previous[next] = state;
                        queue.Enqueue(next);
                    }
                }
            }

            // Walk back from the end state...
            List<int> path = new List<int>();
            // Example: RunTestIdle to ShiftDR gives RunTestIdle, SelectDRScan, CaptureDR, ShiftDR.
            for (int state = (int) to; state != (int) from; state = previous[state])
                path.Add(state);
            path.Add((int) from);
            path.Reverse();

            return path.ToArray();
        }

        #endregion

        #region Private Methods

        private static void CheckState(int state, string paramName)
        {
            // Valid states are 0 to 15, the positions in the tables.
            if (state < 0 || state >= StateCount)
                throw new ArgumentOutOfRangeException(paramName, "Invalid TAP controller state.");
        }

        #endregion
    }
}
