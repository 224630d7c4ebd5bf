namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The playable pack a world is built from: Basic alone, Basic with Survival, or Basic with Isekai
/// (BuiltInWorldPackFactory.Activate). Callers name each under several names, which are aliases.
/// </summary>
public enum IxdeZaBuiltInPack
{
    Basic = 0,
    BuiltIn = Basic,
    BuiltInCore = Basic,
    DefaultPack = Basic,
    DefaultArea = Basic,
    FiniteCubeTerrain = Basic,
    GrasslandForest = Basic,
    SingleBodyOptimized = Basic,
    FloatingIslands = Basic,
    Minecraft = Basic,
    Survival = 1,
    BuiltInSurvival = Survival,
    SampleEmpty = Survival,
    Base = Survival,
    ExtendedDefault = Survival,
    WildernessExpedition = Survival,
    Mmo = Survival,
    Isekai = 2,
    BuiltInIsekai = Isekai,
    DefaultIsekai = Isekai,
    Isekai1 = Isekai,
    IsekaiAdventureV1 = Isekai,
    IsekaiVillage = Isekai,
    IsekaiRegionSlice = Isekai,
    IsekaiNexus = Isekai,
    IsekaiGuild = Isekai,
    IsekaiTiledTerrain = Isekai,
    IsekaiHabitatExpedition = Isekai,
    IsekaiBlocky = Isekai,
    Yggdrasil = Isekai,
    KingdomTwoCrowns = Isekai,
    KingdomTown = Isekai,
    WorldOne = Isekai,
}
