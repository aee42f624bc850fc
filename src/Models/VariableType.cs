/*
 * Variable kinds: Numeric is 0 and the default, Text is 1.
 */
namespace Aldabex.PollStudio.Models
{
    public enum VariableType
    {
        Numeric = 0,
        Text = 1,

    }
}
