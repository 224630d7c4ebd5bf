/*
 * Gives the Farmer and FarmerWoman figures a conical hat by default, and resolves which attachment
 * node the hat uses on those figures.
 */
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime;

public static class IsekaiHeadWear
{
    public static readonly ContentKey ConicalHat = ContentKey.Parse("isekai:head_wear/conical_hat");

    /// <summary>
    /// The node is found by the position of "conical_hat" in IsekaiGenePools.Hats, so that array
    /// and IsekaiBlocky.HatNodes must line up index for index.
    /// </summary>
    private static readonly Fit StrawHat = new Fit(IsekaiBlocky.HatNodes[System.Array.IndexOf(IsekaiGenePools.Hats, "conical_hat")]);

    public sealed class Fit
    {
        public Fit(string node)
        {
            Node = node;
        }

        public string Node { get; }
    }

    public static ContentKey UsualFor(ContentKey character)
    {
        if (!(character == IsekaiFigures.Farmer) && !(character == IsekaiFigures.FarmerWoman))
        {
            return default(ContentKey);
        }

        return ConicalHat;
    }

    /// <summary>
    /// Succeeds only for the conical hat on Farmer or FarmerWoman. Any other pair leaves fit null
    /// and returns false.
    /// </summary>
    public static bool TryGet(ContentKey character, ContentKey headWear, out Fit fit)
    {
        fit = null!;
        if (headWear != ConicalHat)
        {
            return false;
        }

        if (character == IsekaiFigures.Farmer || character == IsekaiFigures.FarmerWoman)
        {
            fit = StrawHat;
        }

        return fit != null;
    }
}
