/*
 * Email delivery states as upper-case strings; the not-sent value contains a space.
 */
namespace Aldabex.PollStudio.Models
{
    public static class EmailStatusConst
    {
        public const string NOT_SENT = "NOT SENT";
        public const string SENT = "SENT";
        public const string FAILED = "FAILED";
    }
}
