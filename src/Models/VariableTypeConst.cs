/*
 * String variable types; unlike the VariableType enum, this set adds Date.
 */
namespace Aldabex.PollStudio.Models
{
    public static class VariableTypeConst
    {
        public const string TEXT = "Text";
        public const string NUMERIC = "Numeric";
        public const string DATE = "Date";
    }
}
