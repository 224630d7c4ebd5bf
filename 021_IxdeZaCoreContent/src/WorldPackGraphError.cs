/*
 * Reasons a world pack dependency graph is rejected, numbered 0 to 3.
 */
namespace IxdeZa.Core.Content;

public enum WorldPackGraphError
{
    DuplicatePack = 0,
    MissingDependency = 1,
    VersionMismatch = 2,
    DependencyCycle = 3,
}
