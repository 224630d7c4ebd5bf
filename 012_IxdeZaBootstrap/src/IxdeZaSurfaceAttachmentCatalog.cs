/*
 * Builds the frozen surface attachment catalog from the built-in item list. The three built-in
 * allow switches are gathered once into one face flag set, and every built-in item gets a
 * definition with those same faces and the value 5d.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaSurfaceAttachmentCatalog
    {
        public static FrozenSurfaceAttachmentCatalog Create( FrozenContentRegistry content )
        {
            // Starting from no faces, a switch left off keeps its face out of every definition;
            // with all three off the set stays 0.
            AttachmentFaces faces = 0;
            if ( BuiltInSurfaceAttachmentCatalog.AllowFloor ) faces |= AttachmentFaces.Floor;
            if ( BuiltInSurfaceAttachmentCatalog.AllowCeiling ) faces |= AttachmentFaces.Ceiling;
            if ( BuiltInSurfaceAttachmentCatalog.AllowWalls ) faces |= AttachmentFaces.Walls;
            var items = BuiltInSurfaceAttachmentCatalog.Items;
            var definitions = new SurfaceAttachmentDefinition[items.Count];
            for ( int i = 0; i < items.Count; i++ )
            {
                definitions[i] = new SurfaceAttachmentDefinition( items[i], faces, 5d );
            }
            return new FrozenSurfaceAttachmentCatalog( content, definitions );
        }
    }
}
