// Stand-in for UnityEngine.SystemLanguage (the user's language).
namespace UnityEngine
{
    public enum SystemLanguage
    {
        English = 10,
        Unknown = 43,
    }
}
