using System.Diagnostics;

namespace PELDATIX
{
    /// <summary>
    /// 日志: formats one line and writes it through Trace, with the level as its category.
    /// </summary>
    internal static class JYLog
    {
        public static void Print(string format, params object[] args)
        {
            Print(JYLogLevel.DEBUG, format, args);
        }

        public static void Print(JYLogLevel level, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), level.ToString());
        }
    }
}
