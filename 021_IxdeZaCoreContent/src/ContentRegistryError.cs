/*
 * Reasons a content registry operation can fail. DuplicateKey is 0 and therefore the default
 * value.
 */
namespace IxdeZa.Core.Content;

public enum ContentRegistryError
{
    DuplicateKey = 0,
    InvalidDeclaration = 1,
    MissingReference = 2,
    Frozen = 3,
}
