#pragma warning disable CA1725,CS0169


using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace Evtalor
{
    /// <summary>
    /// Thin wrapper over the BouncyCastle SHA-1 digest. Each call uses a new digest, so no state
    /// carries over between calls.
    /// </summary>
    public class SHA1Managed {
        public byte[] ComputeHash(byte[] bytes, int offset, int size)
        {
            var h = new Sha1Digest();
            var outHash = new byte[h.GetDigestSize()];
            h.BlockUpdate(bytes, offset, size);
            h.DoFinal(outHash, 0);
            return outHash;
        }
        public byte[] ComputeHash(byte[] bytes)
        {
            return ComputeHash(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Hashes the whole buffer of the stream, whatever its current Position is.
        /// </summary>
        public byte[] ComputeHash(System.IO.MemoryStream ms)
        {
            return ComputeHash(ms.ToArray());
        }
    };
}
