/*
 * Setting-variable keys for a welcome SMS and web, Android and Apple URLs; each value equals its
 * constant's name.
 */
namespace Aldabex.PollStudio.Models
{ 
    public static class AppSettingVar
    {
        public const string WELCOME_SMS = "WELCOME_SMS";
        public const string WEB_URL = "WEB_URL";
        public const string ANDROID_URL = "ANDROID_URL";
        public const string APPLE_URL = "APPLE_URL";
    }
}
