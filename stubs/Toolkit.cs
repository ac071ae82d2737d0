// Stand-in for the framework's Toolkit assembly: the logger that the store writes to.
using System.Diagnostics;
using System.Globalization;

namespace Ellemex.Framework.Toolkit
{
    public static class Logger
    {
        public static void DebugFormat(string format, params object[] args)
        {
            Debug.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public static void Error(string message)
        {
            Trace.TraceError(message);
        }
    }
}
