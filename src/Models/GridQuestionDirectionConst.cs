/*
 * Grid direction names whose values equal the "Row" and "Column" type strings used in
 * TranslationDAL.
 */
namespace Aldabex.PollStudio.Models
{
    public static class GridQuestionDirectionConst
    {
        public const string ROW = "Row";
        public const string Column = "Column";
    }
}
