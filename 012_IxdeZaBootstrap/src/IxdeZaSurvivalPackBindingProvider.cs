using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The Survival pack's binding provider: the items its data-table recipes name bind to their
    /// baked native ItemDefinitions, as the other packs' declared items do.
    /// </summary>
    internal sealed class IxdeZaSurvivalPackBindingProvider : IxdeZaPackBindingProvider
    {
        public IxdeZaSurvivalPackBindingProvider()
            : base(BuiltInWorldPackIds.Survival)
        {
        }

        public override void AppendNativeItems(WorldPackDefinition definition, IxdeZaPackBindingBuilder builder)
        {
            IxdeZaItemPalette.AppendDeclaredNativeItems(definition, builder);
        }
    }
}
