/*
 * Per-survey settings with no behaviour; the nullable flags let an unset value be told apart from
 * false.
 */
namespace Aldabex.PollStudio.Models
{
    public class SurveyConfig
    {
        public bool? ShowCodes { get; set; }
        public bool? Speak { get; set; }
        /// <summary>
        /// Whole numbers only, unlike Survey's decimal TimezoneOffset, so an offset of 5.5 cannot
        /// be held here.
        /// </summary>
        public int TimeZoneOffset { get; set; }
        public string Version { get; set; }
        public bool? Test { get; set; }
        public bool? ShowStartPage { get; set; }
        public bool? AllowBack { get; set; }
        public bool? ReviewBeforeTerminate { get; set; }
        public bool? FullScreen { get; set; }
        public string ScreenOrientation { get; set; }
        public int Wave { get; set; }
        public int MaxAttempts { get; set; }
        public string CompleteRedirectUrl { get; set; }
        public string LeftImage { get; set; }
        public string RightImage { get; set; }
        public string TerminateRedirectUrl { get; set; }
        public string QuotaOverflowRedirectUrl { get; set; }
        public string OnLoad { get; set; }
        public string OnPageRender { get; set; }
        public bool? OneTimeLink { get; set; }
        public bool? AutoSync { get; set; }
        public bool? AutoNext { get; set; }
        public string ChatBotImage { get; set; }
        /// <summary>
        /// Starts true on construction, while every other flag starts null.
        /// </summary>
        public bool? FirstTime { get; set; } = true;
        public string Session { get; set; }
    }
}
