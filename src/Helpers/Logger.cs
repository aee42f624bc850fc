/*
 * Log and LogDebug each store one entry through LogDAL, with the level as the int value of
 * LogLevel (Info or Debug) and CreatedOn in UTC.
 */
using System;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;

namespace Aldabex.PollStudio.Helpers
{
    /// <summary>
    /// Writes messages to the Log collection through LogDAL.
    /// </summary>
    public static class Logger
    {
        public static void Log(string message)
        {
            Save(message, LogLevel.Info);
        }

        public static void LogDebug(string message)
        {
            Save(message, LogLevel.Debug);
        }

        private static void Save(string message, LogLevel level)
        {
            new LogDAL().Save(new Log { Message = message, Level = (int)level, CreatedOn = DateTime.UtcNow });
        }
    }
}
