using System;
using System.Diagnostics;
using System.Reflection;

namespace Tracing
{
    /// <summary>
    /// Entry/exit tracing of the service's methods, written through System.Diagnostics.Trace
    /// when the IWTrace switch of the configuration file is on.
    /// </summary>
    public static class IWTrace
    {
        private static readonly BooleanSwitch Switch = new BooleanSwitch("IWTrace", "Entry/exit tracing");

        /// <summary>
        /// Gets a value indicating whether method entries are traced.
        /// </summary>
        public static bool IsEntryEnabled
        {
            get { return Switch.Enabled; }
        }

        /// <summary>
        /// Gets a value indicating whether method exits are traced.
        /// </summary>
        public static bool IsExitEnabled
        {
            get { return Switch.Enabled; }
        }

        /// <summary>
        /// Traces the entry into a method.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="start">The entry time.</param>
        public static void Entry(MethodBase method, DateTime start)
        {
            Trace.WriteLine(String.Format("{0:o} > {1}.{2}", start, method.DeclaringType, method.Name));
        }

        /// <summary>
        /// Traces the exit from a method.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="end">The exit time.</param>
        /// <param name="start">The entry time.</param>
        public static void Exit(MethodBase method, DateTime end, DateTime start)
        {
            Trace.WriteLine(String.Format("{0:o} < {1}.{2} ({3} ms)", end, method.DeclaringType, method.Name, (end - start).TotalMilliseconds));
        }
    }
}
