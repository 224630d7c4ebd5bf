namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>What a place in a village offers a stranger.</summary>
    public enum IsekaiFigureService
    {
        /// <summary>A wayside stop — a shrine, a landmark, a bare hut.</summary>
        None,

        /// <summary>A bed, a hearth, someone who will make one up.</summary>
        Lodging,

        /// <summary>Healing.</summary>
        Healing,

        /// <summary>A warm seat and rations.</summary>
        Meal,

        /// <summary>A shop.</summary>
        Trade,

        /// <summary>A craft station.</summary>
        Craft,

        /// <summary>Someone who knows the way.</summary>
        Directions,

        /// <summary>An elder with lore to share.</summary>
        Lore,

        Heal = Healing,
        Sell = Trade,
    }
}
