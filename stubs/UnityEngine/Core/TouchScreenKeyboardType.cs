// Stand-in for UnityEngine.TouchScreenKeyboardType: the kind of on-screen keyboard.
namespace UnityEngine
{
    public enum TouchScreenKeyboardType
    {
        Default = 0,
        ASCIICapable = 1,
        NumbersAndPunctuation = 2,
        URL = 3,
        NumberPad = 4,
        PhonePad = 5,
        NamePhonePad = 6,
        EmailAddress = 7,
        /// <summary>
        /// Unity's enum also has an obsolete member with value 8, which this stub leaves out.
        /// </summary>
        Social = 9,
        Search = 10,
        DecimalPad = 11,
        OneTimeCode = 12
    }
}
