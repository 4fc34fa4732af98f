/*
 * A callback shape that takes one log message string and returns nothing.
 */
namespace DataEngineer.Core;

public delegate void LogHandler(string message);
