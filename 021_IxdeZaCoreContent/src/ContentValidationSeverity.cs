/*
 * Two validation severities. Warning is 0, so an unset severity reads as Warning.
 */
namespace IxdeZa.Core.Content;

public enum ContentValidationSeverity
{
    Warning = 0,
    Error = 1,
}
