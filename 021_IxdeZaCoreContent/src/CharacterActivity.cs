namespace IxdeZa.Core.Content;

/// <summary>
/// Idle is zero, so an unset activity reads as Idle.
/// </summary>
public enum CharacterActivity : byte
{
    Idle = 0,
    Walk = 1,
    Guard = 2,
    Work = 3,
    Tend = 4,
    Sit = 5,
    Leisure = 6,
    Sleep = 7,
}
