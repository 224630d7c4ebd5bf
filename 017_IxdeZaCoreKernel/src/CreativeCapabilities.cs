/*
 * Creative-mode grants as single-bit flags, combined into sets; All joins the six grants.
 */
namespace IxdeZa.Core.Kernel;

/// <summary>Creative grants; CreativeModePolicy rejects any bit outside ReservedMask.</summary>
[Flags]
public enum CreativeCapabilities : uint
{
    None = 0,
    GrantItems = 1 << 0,
    RemoveItems = 1 << 1,
    ClearInventory = 1 << 2,
    Build = 1 << 3,
    Fly = 1 << 4,
    Invulnerable = 1 << 5,
    All = GrantItems | RemoveItems | ClearInventory | Build | Fly | Invulnerable,
    /// <summary>
    /// Because this equals All, a grant added to All is covered by the mask without another edit.
    /// </summary>
    ReservedMask = All,
}
