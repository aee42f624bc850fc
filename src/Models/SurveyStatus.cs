/*
 * Interview outcome states numbered 0 to 2, with Incomplete being the default value.
 */
namespace Aldabex.PollStudio.Models
{
    public enum SurveyStatus
    {
        Incomplete = 0,
        Complete = 1,
        Terminated = 2,
    }
}
