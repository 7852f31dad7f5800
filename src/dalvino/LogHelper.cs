/*
 * Level-checked formatting log helpers over ObjectLogger: the message is formatted only when the level
 * is enabled.
 */
using Rebex;

namespace dalvino
{
    internal static class LogHelper
    {
        public static void WriteException(ObjectLogger logger, LogLevel level, string area, string format, object argument)
        {
            Write(logger, level, area, format, argument);
        }

        public static void Write(ObjectLogger logger, LogLevel level, string area, string format, object argument)
        {
            if (logger != null && level >= logger.Level)
            {
                logger.Write(level, area, StringHelper.Format(format, argument));
            }
        }
    }
}
