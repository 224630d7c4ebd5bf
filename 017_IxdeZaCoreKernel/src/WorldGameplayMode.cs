namespace IxdeZa.Core.Kernel;

/// <summary>
/// How a world is played. A world is either Standard (survival rules) or Creative (free building);
/// callers name both under several names, which are aliases. The remaining members name special
/// run modes that CreativeModePolicy treats as invalid.
/// </summary>
public enum WorldGameplayMode : ushort
{
    Standard = 0,
    Survival = Standard,
    Adventure = Standard,
    StandardLocal = Standard,
    SurvivalStandardMovement = Standard,
    AdventureSurvivalChangeDetection = Standard,
    SharedPersistent = Standard,
    SinglePlayer = Standard,
    Singleplayer = Standard,
    LowPopulation = Standard,
    Creative = 1,
    Explorer = Creative,
    Sandbox = Creative,
    CoOpCreative = Creative,
    CreativeDeveloperFlight = Creative,
    CreativeDirector = Creative,
    CreativeArchitect = Creative,
    SingleplayerCooperative = Creative,
    Hosted = Creative,
    Multiplayer = Creative,
    ComponentValidation = 2,
    NoEnemies,
    SpellCasting,
    Laboratory,
    School,
    Free,
    Relaxed,
    DungeonRun,
    CombatPreview,
    World,
    Single,
}
