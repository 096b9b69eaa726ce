/*
 * Declares one way to turn a mapping into a column formatter.
 */
namespace OBVAVIK.Excel
{
    public interface IColumnMapping
    {
        IColumnFormatter MapToFormatter();
    }
}
