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
    FiniteCubeTerrain = Basic,
    GrasslandForest = Basic,
    SingleBodyOptimized = Basic,
    Survival = 1,
    BuiltInSurvival = Survival,
    SampleEmpty = Survival,
    Base = Survival,
    ExtendedDefault = Survival,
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
    DefaultPack = Isekai,
    DefaultArea = Isekai,
    FloatingIslands = Isekai,
    Minecraft = Isekai,
    WildernessExpedition = Isekai,
    Mmo = Isekai,
}
