// Stand-in for the TalvoNix host's logging: writes each entry's level and message to standard error.
using System;

namespace TalvoNix.UtilityServices.Configuration
{
    public enum Level
    {
        Error,
        Critical
    }

    public static class LogManager
    {
        public static void Log(Level level, string message)
        {
            Console.Error.WriteLine($"{level}: {message}");
        }
    }
}
