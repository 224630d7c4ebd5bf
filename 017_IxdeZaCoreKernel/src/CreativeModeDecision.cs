/*
 * Allowed is zero, so a default decision reads as allowed; Allow and Accepted are the same value.
 */
namespace IxdeZa.Core.Kernel;

/// <summary>Result of CreativeModePolicy.Evaluate.</summary>
public enum CreativeModeDecision
{
    Allowed = 0,
    Allow = Allowed,
    Accepted = Allowed,
    InvalidMode,
    InvalidCapabilities,
    InvalidOperation,
    RequiresCreativeMode,
    MissingCapability,
}
