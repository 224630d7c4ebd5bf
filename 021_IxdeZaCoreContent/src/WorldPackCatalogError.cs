/*
 * Reasons a world pack catalog operation fails, numbered 0 to 7 in declared order.
 */
namespace IxdeZa.Core.Content;

public enum WorldPackCatalogError
{
    DuplicateInstall = 0,
    PackNotInstalled = 1,
    DependencyInUse = 2,
    ActivePackInUse = 3,
    MissingDependency = 4,
    VersionMismatch = 5,
    DependencyCycle = 6,
    InvalidDefinition = 7,
}
