/*
 * Republishes BinaryReader's Read7BitEncodedInt as a public method so manifest parsing can read
 * variable-length counts.
 */
using System.IO;

namespace Updater
{
    public class ManifestBinaryReader : BinaryReader
    {
        public ManifestBinaryReader(Stream stream) : base(stream)
        {
        }

        public new int Read7BitEncodedInt()
        {
            return base.Read7BitEncodedInt();
        }
    }
}
