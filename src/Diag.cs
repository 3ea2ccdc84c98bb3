using System.Collections.Generic;

namespace Calvezo.MachineArbalest
{
    /// <summary>While DebugLogging is on, logs a message only when it differs from the last one on its channel.</summary>
    internal static class Diag
    {
        /// <summary>
        /// Last message per channel. Forget lets an identical message log again, such as the first
        /// shot result of the next burst.
        /// </summary>
        private static readonly Dictionary<string, string> s_last = new();

        public static void Log(string channel, string message)
        {
            if (!MachineArbalestPlugin.DebugLogging.Value)
                return;
            // Repeats are dropped, so a per-step call only logs when its text changes.
            if (s_last.TryGetValue(channel, out string prev) && prev == message)
                return;
            s_last[channel] = message;
            MachineArbalestPlugin.Log.LogInfo(message);
        }

        public static void Forget(string channel)
        {
            s_last.Remove(channel);
        }
    }
}
