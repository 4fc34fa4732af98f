/*
 * Declares enums naming snip kinds, capture modes, table edit scopes and table row roles.
 */
namespace DataEngineer.Core;

public enum SnipKind { Text, Table, Exception, SumCheck, Validation, Web, FormField, Comment, Image, Identifier, LookupChoices }

/// <summary>
/// None equals zero, so it is the default SnipMode.
/// </summary>
public enum SnipMode { None, Text, Table, TableScan, TextTable, Image, Exception, SumCheck, Validation, Reference }

public enum TableEditMode { None, Columns, Rows, Cells }

public enum TableRowKind { Data, Header, Section, Title, Total }
