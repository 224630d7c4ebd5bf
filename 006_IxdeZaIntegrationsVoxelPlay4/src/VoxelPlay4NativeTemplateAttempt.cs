/*
 * Internal enums for a template source's availability and two image validation modes.
 */
namespace IxdeZa.Integrations.VoxelPlay4
{
    internal enum NativeTemplateSourceAvailability
    {
        Present,
        Missing,
        Unsupported
    }

    internal enum NativeTemplateImageValidation
    {
        Active,
        BoundReadOnly
    }
}
