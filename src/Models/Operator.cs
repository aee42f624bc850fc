/*
 * Comparison and logical operators numbered 0 to 11; NotContain and NotIn come after Or and And.
 */
namespace Aldabex.PollStudio.Models
{
    public enum Operator
    {
        Eq = 0,
        Neq = 1,
        //Not Equal To
        Gt = 2,
        Lt = 3,
        GtEq = 4,
        LtEq = 5,
        In = 6,
        Contain = 7,
        Or = 8,
        And = 9,
        NotContain = 10,
        NotIn = 11,

    }
}
