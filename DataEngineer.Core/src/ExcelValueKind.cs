/*
 * Six kinds a spreadsheet cell value can take, starting from Empty.
 */
namespace DataEngineer.Core;

public enum ExcelValueKind
{
    Empty,
    Text,
    Number,
    Date,
    Percent,
    Error
}
