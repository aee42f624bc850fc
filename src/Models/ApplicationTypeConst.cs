/*
 * Integer codes for two application types: JavaScript is 0 and native confidential is 1.
 */
namespace Aldabex.PollStudio.Models
{
    public static class ApplicationTypeConst
    {
        public const int JAVASCRIPT = 0;
        public const int NATIVE_CONFIDENTIAL = 1;
    }
}
