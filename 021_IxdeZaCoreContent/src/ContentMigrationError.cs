/*
 * Reasons a content migration can fail, numbered 0 to 5 in declared order.
 */
namespace IxdeZa.Core.Content;

public enum ContentMigrationError
{
    DuplicateStep = 0,
    DowngradeNotSupported = 1,
    MissingStep = 2,
    InvalidPayload = 3,
    TransformFailed = 4,
    Frozen = 5,
}
