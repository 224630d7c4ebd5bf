namespace IxdeZa.Core.Content;

/// <summary>
/// How an item is held, what that does to the arms, and when it is set down.
/// </summary>
public static class CharacterCarryRules
{
    /// <summary>Where the item is for this activity.</summary>
    public static CharacterCarry For(CharacterActivity activity, CharacterHandItem item)
    {
        // A default, empty hand is hidden whatever the activity.
        if (!item.IsValid)
        {
            return CharacterCarry.Hidden;
        }
        // Arms are tried in order. Sit and Sleep come first, so they apply even to a companion,
        // which otherwise stays in hand, even while tending. Tend puts an item down unless it has
        // a stow place and is not a low carry.
        return activity switch
        {
            CharacterActivity.Sit => CharacterCarry.PutDown,
            CharacterActivity.Sleep => CharacterCarry.Hidden,
            _ when item.Role == CharacterItemRole.Companion => CharacterCarry.InHand,
            CharacterActivity.Invite or CharacterActivity.Gesture or CharacterActivity.Talk => CharacterCarry.InHand,
            CharacterActivity.Tend => item.Grip != CharacterGrip.LowCarry && item.Stow != CharacterStowPlace.None
                ? CharacterCarry.Stowed
                : CharacterCarry.PutDown,
            _ => item.Stow != CharacterStowPlace.None
                ? CharacterCarry.Stowed
                : CharacterCarry.InHand,
        };
    }

    /// <summary>How far a held item bends the arms: (shoulder, elbow) degrees added to a free arm's rest pose. An item a
    /// hand actually takes hold of bends the arm to reach it; an item at the side rides with only a little.</summary>
    public static (float Shoulder, float Elbow) ArmBend(CharacterGrip grip) => grip switch
    {
        CharacterGrip.UprightPole => (8f, 20f),
        CharacterGrip.Tool => (12f, 48f),
        CharacterGrip.Raised => (14f, 62f),
        CharacterGrip.Small => (10f, 34f),
        CharacterGrip.AtSide => (3f, 8f),
        _ => (0f, 0f),
    };
}
