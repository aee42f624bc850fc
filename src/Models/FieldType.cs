/*
 * Field data types Int, Date, DateTime and String, numbered 0 to 3.
 */
namespace Aldabex.PollStudio.Models
{
    public enum FieldType
    {
        Int = 0,
        Date = 1,
        DateTime = 2,
        String = 3,
    }
}
