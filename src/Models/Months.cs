/*
 * Month abbreviations numbered 1 to 12, so each value equals its calendar month number.
 */
namespace Aldabex.PollStudio.Models
{
    public enum Months
    {
        Jan = 1,
        Feb = 2,
        Mar = 3,
        Apr = 4,
        May = 5,
        Jun = 6,
        Jul = 7,
        Aug = 8,
        Sep = 9,
        Oct = 10,
        Nov = 11,
        Dec = 12,
    }

}
