using System.IO;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// A bounded read found a file longer than its maximum. The file is not read into memory.
    /// </summary>
    public sealed class BoundedFileSizeException : IOException
    {
        public BoundedFileSizeException(string path, long length, int maximumLength)
            : base("The file '" + path + "' holds " + length + " bytes, more than its limit of " + maximumLength + ".")
        {
        }
    }
}
