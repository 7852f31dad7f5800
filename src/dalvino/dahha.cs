/*
 * Level-checked formatting log helpers over zdxhe: the message is formatted only when the level
 * is enabled.
 */
using Rebex;

namespace dalvino
{
    internal static class dahha
    {
        public static void hgrzr(zdxhe logger, LogLevel level, string area, string format, object argument)
        {
            wijya(logger, level, area, format, argument);
        }

        public static void wijya(zdxhe logger, LogLevel level, string area, string format, object argument)
        {
            if (logger != null && level >= logger.Level)
            {
                logger.qnuoq(level, area, adgom.uaohe(format, argument));
            }
        }
    }
}
