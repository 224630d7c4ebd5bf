// Stand-in for UnityEngine.MissingReferenceException (use of a destroyed object).
using System;

namespace UnityEngine
{
    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
}
