/*
 * Byte codes 0 to 13 for what a character is doing. Sleeping and TalkStand alias Sleep and Talk.
 */
namespace IxdeZa.Core.Content;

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
    Sleeping = Sleep,
    Stand = 8,
    Lunch = 9,
    Talk = 10,
    TalkStand = Talk,
    Counter = 11,
    Invite = 12,
    Gesture = 13,
}
