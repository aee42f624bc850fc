/*
 * Application setting keys, each value equal to its constant's name, covering directory, SMS, SMTP
 * mail and application URL settings.
 */
namespace Aldabex.PollStudio.Models
{ 
    public static class AppSettingConst
    {

        public const string BASE_DIR = "BASE_DIR";
        public const string TEMPLATES_DIR = "TEMPLATES_DIR";
        public const string SMS_API = "SMS_API";
        public const string SMTP_HOST = "SMTP_HOST";
        public const string SMTP_PORT = "SMTP_PORT";
        public const string ENABLE_SSL = "ENABLE_SSL";
        public const string AUTH_EMAIL_ID = "AUTH_EMAIL_ID";
        public const string AUTH_EMAIL_PWD = "AUTH_EMAIL_PWD";
        public const string APPLICATION_URL = "APPLICATION_URL";

    }
}
