/*
 * Holds a pattern string and an error text; nothing more.
 */
namespace Aldabex.PollStudio.Models
{
    public class RegularExp
    {
        public string Pattern { get; set; }
        public string Error { get; set; }
    }
}
