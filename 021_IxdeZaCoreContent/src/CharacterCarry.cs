/*
 * Four byte carry states, 0 to 3. The remaining names alias Hidden, InHand or PutDown.
 */
namespace IxdeZa.Core.Content;

public enum CharacterCarry : byte
{
    Hidden = 0,
    InHand = 1,
    Stowed = 2,
    PutDown = 3,
    Hands = Hidden,
    SleepingBag = Hidden,
    Wielded = InHand,
    Worked = PutDown,
}
