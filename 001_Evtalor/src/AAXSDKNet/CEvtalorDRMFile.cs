using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using BouncyArrayUtilities = Org.BouncyCastle.Utilities.Arrays;

namespace Evtalor.AAXSDKNet
{
    /// <summary>
    /// Opens protected files. The adrm box holds the file key encrypted for one activation; an
    /// activation record that opens it gives the key and IV that decrypt each protected frame.
    /// </summary>
    internal abstract class CEvtalorDRMFile : CEvtalorFile
    {
        private const int ActivationRecordSize = 70;
        private const int DrmBlobSize = 56;
        private static readonly byte[] FixedKey =
        {
            0x77, 0x21, 0x4d, 0x4b, 0x19, 0x6a, 0x87, 0xcd, 0x52, 0x00, 0x45, 0xfd, 0x20, 0xa5, 0x1d, 0x67
        };

        protected bool m_fDRMAuthenticated;

        public override bool DRMProtected { get { return m_fDRMProtected; } }

        public override void AAXAuthenticate(byte[] activationData, byte[] deviceID)
        {
            lock (cs)
            {
                if (!m_fDRMProtected)
                    return;
                if (m_adrmDataSize < 8 + DrmBlobSize + 4 + 20)
                    throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);
                if (activationData == null || activationData.Length < ActivationRecordSize)
                    throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_DEVICE_NOT_ACTIVATED_FOR_THIS_FILE);

                var adrm = new byte[DrmBlobSize + 4 + 20];
                long position = m_pFile.Position;
                m_pFile.Seek(m_adrmDataOffset + 8, System.IO.SeekOrigin.Begin);
                int read = m_pFile.Read(adrm, 0, adrm.Length);
                m_pFile.Seek(position, System.IO.SeekOrigin.Begin);
                if (read != adrm.Length)
                    throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_READ_FAIL);

                for (int record = 0; record + ActivationRecordSize <= activationData.Length; record += ActivationRecordSize)
                {
                    // The record holds the activation value little-endian.
                    var activationBytes = new byte[4];
                    for (int i = 0; i < 4; i++)
                        activationBytes[i] = activationData[record + 3 - i];
                    if (OpenDRMBlob(adrm, activationBytes))
                    {
                        m_fDRMAuthenticated = true;
                        return;
                    }
                }
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_DEVICE_NOT_ACTIVATED_FOR_THIS_FILE);
            }
        }

        private bool OpenDRMBlob(byte[] adrm, byte[] activationBytes)
        {
            var intermediateKey = Sha(FixedKey, activationBytes);
            var intermediateIV = Sha(FixedKey, intermediateKey, activationBytes);
            var checksum = Sha(First16(intermediateKey), First16(intermediateIV));
            if (!BouncyArrayUtilities.AreEqual(checksum, BouncyArrayUtilities.CopyOfRange(adrm, DrmBlobSize + 4, DrmBlobSize + 4 + 20)))
                return false;

            var blob = BouncyArrayUtilities.CopyOfRange(adrm, 0, DrmBlobSize);
            AESDecrypt(blob, 0, DrmBlobSize, First16(intermediateKey), First16(intermediateIV));
            for (int i = 0; i < 4; i++)
                if (blob[3 - i] != activationBytes[i])
                    return false;

            Buffer.BlockCopy(blob, 8, m_pEncryptionKey, 0, 16);
            m_pIV = First16(Sha(BouncyArrayUtilities.CopyOfRange(blob, 26, 42), m_pEncryptionKey, FixedKey));
            return true;
        }

        /// <summary>
        /// Decrypts the whole 16-byte blocks of a protected frame in place; the trailing bytes are
        /// not encrypted.
        /// </summary>
        protected void OAAAESDecrypt(ref byte[] buf, int offset, int size)
        {
            AESDecrypt(buf, offset, size, m_pEncryptionKey, m_pIV);
        }

        private static void AESDecrypt(byte[] buf, int offset, int size, byte[] key, byte[] iv)
        {
            var cipher = new CbcBlockCipher(new AesEngine());
            cipher.Init(false, new ParametersWithIV(new KeyParameter(key), iv));
            for (int block = 0; block + 16 <= size; block += 16)
                cipher.ProcessBlock(buf, offset + block, buf, offset + block);
        }

        private static byte[] Sha(params byte[][] parts)
        {
            var data = BouncyArrayUtilities.ConcatenateAll(parts);
            return Utilities.sha(data, 0, data.Length);
        }

        private static byte[] First16(byte[] bytes)
        {
            return BouncyArrayUtilities.CopyOfRange(bytes, 0, 16);
        }
    }
}
