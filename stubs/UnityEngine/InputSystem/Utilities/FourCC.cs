// Stand-in for UnityEngine.InputSystem.Utilities.FourCC (a four-character type code).
namespace UnityEngine.InputSystem.Utilities
{
    public partial struct FourCC
    {
        readonly int m_Code;
        public FourCC(int i) { m_Code = i; }
        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ') { m_Code = (a << 24) | (b << 16) | (c << 8) | d; }
        public static implicit operator int(FourCC fourCC) => fourCC.m_Code;
        public static implicit operator FourCC(int i) => new FourCC(i);
        public override string ToString() => new string(new[] { (char)(m_Code >> 24), (char)((m_Code >> 16) & 0xFF), (char)((m_Code >> 8) & 0xFF), (char)(m_Code & 0xFF) });
    }
}
