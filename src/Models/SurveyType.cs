/*
 * Survey kinds numbered 1 to 4; the default value 0 names no kind.
 */
namespace Aldabex.PollStudio.Models
{
    public enum SurveyType
    {
        Survey = 1,
        RandomDiary = 2,
        PeriodicDiary = 3,
        LivePoll = 4,

    }
}
