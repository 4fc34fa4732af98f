namespace DataEngineer.Core;

public static partial class InvoiceLines
{
}
