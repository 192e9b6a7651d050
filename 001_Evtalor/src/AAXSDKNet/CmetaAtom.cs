using System.IO;

namespace Evtalor.AAXSDKNet
{
    internal class CmetaAtom : CAtom
    {
        public CmetaAtom(long offset, uint size, uint type) : base(offset, size, type) { }

        /// <summary>
        /// Looks for the ilst child and records where it starts. Whatever is found, the stream ends
        /// at the meta atom's end.
        /// </summary>
        public override bool Read(Stream pInputFile, CEvtalorFile evtalorFile)
        {
            uint ulFlags;
            byte ucVersion;
            long lStart;
            long currLoc;
            currLoc = lStart = pInputFile.Position;

            // Read the version
            ucVersion = ReadVersion(pInputFile);

            // Read the flags
            ulFlags = ReadFlags(pInputFile, ucVersion);
            // The bound is measured from after the meta header, hence -8. The version and flags
            // bytes lie inside it.
            while (currLoc < lStart + GetSize() - 4 - 4) // Exclude type and length.
            {
                long lSubStart = pInputFile.Position;

                uint ulSubAtomSize = Utilities.ReadULong(pInputFile);
                uint ulSubAtomType = Utilities.ReadULong(pInputFile);
                if (CompareAtomType("ilst", ulSubAtomType))
                {
                    currLoc = pInputFile.Position;
                    // The ilst offset is set to the type uint and *NOT* the beginning offset of the ilst
                    // because that is what Apple does in ther MP4 File IO API and
                    // that's what it checks when it retrieves metadata. It has to be
                    // this way for compatibility.
                    evtalorFile.m_ulilstOffset = (uint)(currLoc - 4 - 4);
                    break;
                }

                // Everything above was not of the type we wanted so skip it.
                pInputFile.Seek(ulSubAtomSize - 4 - 4, SeekOrigin.Current);
                currLoc = pInputFile.Position;
            }

            // Lets the caller continue past meta whether or not an ilst was found.
            pInputFile.Seek(lStart + GetSize() - 4 - 4, SeekOrigin.Begin);
            return true;
        }
    }
}
