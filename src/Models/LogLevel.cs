/*
 * Log severities numbered 1 to 4, from Info up to AppCrash.
 */
namespace Aldabex.PollStudio.Models
{
    public enum LogLevel
    {
        Info = 1,
        Debug = 2,
        Error = 3,
        AppCrash = 4,
    }
}
