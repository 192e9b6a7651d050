/*
 * Reads a movie header atom field by field, in file order, so the stream ends up just past the
 * next track ID.
 */
namespace Evtalor.AAXSDKNet
{
    internal class CmvhdAtom : CAtom
    {
        public CmvhdAtom(long offset, uint size, uint type) : base(offset, size, type) { }

        public override bool Read(System.IO.Stream stream, CEvtalorFile evtalorFile)
        {
            uint ulFlags;
            byte ucVersion;
            uint createTime, modTime, timeScale, duration, nextTrackID;
            uint previewTime, previewDuration, posterTime, selectionTime, selectionDuration, currentTime;
            uint playbackRate;
            ushort volume;
            byte[] reserved1 = new byte[10];
            byte[] reserved2 = new byte[36];

            // Read the version
            ucVersion = ReadVersion(stream);

            // Read the flags
            ulFlags = ReadFlags(stream, ucVersion);

            // Fill in header box info
            if(ucVersion == 1) {
                // Version 1 stores creation time, modification time and duration as 64-bit values
                // around a 32-bit time scale, and the casts keep only their low 32 bits.
                createTime = (uint)Utilities.ReadULongLong(stream);
                modTime = (uint)Utilities.ReadULongLong(stream);
                timeScale = Utilities.ReadULong(stream);
                duration = (uint)Utilities.ReadULongLong(stream);
            } else {
                // Version 0 stores all four fields as 32-bit values, so this part of the header is
                // 12 bytes shorter.
                createTime = Utilities.ReadULong(stream);
                modTime = Utilities.ReadULong(stream);
                timeScale = Utilities.ReadULong(stream);
                duration = Utilities.ReadULong(stream);
            }

            playbackRate = Utilities.ReadULong(stream);
            volume = Utilities.ReadUShort(stream);

            // The 10-byte and 36-byte blocks are read only to move past them, so the fields after
            // them start at the right offset.
            stream.Read(reserved1, 0, 10);
            stream.Read(reserved2, 0, 36);

            // Six 32-bit preview, poster, selection and current time fields come before the next
            // track ID, which closes the header.
            previewTime = Utilities.ReadULong(stream);
            previewDuration = Utilities.ReadULong(stream);
            posterTime = Utilities.ReadULong(stream);
            selectionTime = Utilities.ReadULong(stream);
            selectionDuration = Utilities.ReadULong(stream);
            currentTime = Utilities.ReadULong(stream);
            nextTrackID = Utilities.ReadULong(stream);
            return true;
        }
    }
}
