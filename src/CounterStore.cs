/*
 * Holds two shared string-to-integer maps in static fields, with no per-instance state.
 */
using System.Collections.Generic;

internal class CounterStore {
    /// <summary>
    /// Both fields stay null until some caller assigns a dictionary.
    /// </summary>
    internal static Dictionary<string, int> Counters;
    internal static Dictionary<string, int> CounterIndex;
}
