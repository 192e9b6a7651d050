using System;
using System.IO;

namespace Evtalor.AAXSDKNet
{
	/// <summary>
	/// A box header: a 4-byte big-endian size that includes the header, and a 4-byte type code.
	/// m_offset is where the header starts.
	/// </summary>
	class CAtom
	{
		public static readonly uint SizeOfAtomType = 4;
		public static readonly uint SizeOfAtomSize = 4;
		public static readonly uint SizeOfAtomVersion = 4;
		public static readonly uint SizeOfAtomTypeAndSize = SizeOfAtomType + SizeOfAtomSize;
		
		protected long m_offset;
		protected uint m_size;
		protected uint m_type;
	
		public CAtom() { }
		protected CAtom( long offset,uint size, uint type)
		{
			m_offset = offset;
			m_size = size;
			m_type = type;
		}
		public uint GetSize() { return m_size; }
        public string Type { get => AtomType(m_type); }

        /// <summary>
        /// Reads the 8-byte header at the current position and builds the subclass for a known
        /// type. Unknown types become a plain CAtom. Only the header is consumed.
        /// </summary>
        public static CAtom ReadAtom(Stream pInputFile)
		{
			long offset = pInputFile.Position;
			var size = Utilities.ReadULong(pInputFile);
			var type = Utilities.ReadULong(pInputFile);
			if (CompareAtomType("ftyp", type))
			{
				return new CftypAtom(offset, size, type);
			}
			else if (CompareAtomType("mvhd", type))
			{
				return new CmvhdAtom(offset, size, type);
			}
			else if (CompareAtomType("tkhd", type))
			{
				return new CtkhdAtom(offset, size, type);
			}
			else if (CompareAtomType("udta", type))
			{
				return new CudtaAtom(offset, size, type);
			}
			else if (CompareAtomType("stsd", type))
			{
				return new CstsdAtom(offset, size, type);
			}
			else if (CompareAtomType("tref", type))
			{
				return new CtrefAtom(offset, size, type);
			}
			else if (CompareAtomType("stsz", type))
			{
				return new CstszAtom(offset, size, type);
			}
			else if (CompareAtomType("stts", type))
			{
				return new CsttsAtom(offset, size, type);
			}
			else if (CompareAtomType("stsc", type))
			{
				return new CstscAtom(offset, size, type);
			}
			else
			{
				return new CAtom(offset, size, type);
			}
		}
		/// <summary>
		/// Walks sibling boxes between listStart and listEnd, jumping by each box's size. It
		/// returns the first box of the given type, or null.
		/// </summary>
		public static CAtom SeekAtom(Stream pInputFile, long listStart, long listEnd, string atomType)
		{

            // Use seek and find an atom with a specific type.
            long atomOffset = listStart;
            while (atomOffset < listEnd)
            {
                pInputFile.Seek(atomOffset, SeekOrigin.Begin);
                long currentAtomOffset = pInputFile.Position;
                CAtom atom = CAtom.ReadAtom(pInputFile);
                if (atom.CompareAtomType(atomType))
                {
                    return atom;
                }
                // A size smaller than its own 8-byte header would never move the offset forward.
                // Stopping here prevents an endless loop on a size of 0.
                if (atom.GetSize() < SizeOfAtomTypeAndSize)
                {
                    return null;
                }
                atomOffset += atom.GetSize();
            }
			return null;
		}

		public static void ReadAtomHeader(Stream pInputFile, out uint size, out uint type)
		{
            size = Utilities.ReadULong(pInputFile);
			type = Utilities.ReadULong(pInputFile);

		}
		public void ReadAtomHeader(Stream pInputFile)
		{
			m_offset = pInputFile.Position;
			ReadAtomHeader(pInputFile, out m_size, out m_type);
		}
		/// <summary>
		/// The high byte is the first character. For example, 0x66747970 gives "ftyp".
		/// </summary>
		public static string AtomType(uint type)
		{
			char[] atomStr = new char[4];
			atomStr[3] = (char)(byte)type;
			atomStr[2] = (char)(byte)(type >> 8);
			atomStr[1] = (char)(byte)(type >> 16);
			atomStr[0] = (char)(byte)(type >> 24);
			return new string(atomStr);
		}

		/// <summary>
		/// Uses the same big-endian byte order as AtomType. szType must have at least 4 characters.
		/// </summary>
		public static bool CompareAtomType(string szType, uint type)
		{
			byte fourthChar = (byte)type;
			byte thirdChar = (byte)(type >> 8);
			byte secondChar = (byte)(type >> 16);
			byte firstChar = (byte)(type >> 24);

			return (firstChar == szType[0]
					&& secondChar == szType[1]
					&& thirdChar == szType[2]
					&& fourthChar == szType[3]);
		}
		public bool CompareAtomType(string szType)
		{
			return CompareAtomType(szType, m_type);
		}      

		public static void ReadVersionAndFlags(Stream pInputFile, out byte version, out uint flags)
		{
			version = ReadVersion(pInputFile);
			flags = ReadFlags(pInputFile, version);
		}
		public static byte ReadVersion(Stream pInputFile)
		{
			byte version = Utilities.ReadByte(pInputFile);
            return version;
		}
		/// <summary>
		/// Flags are 3 bytes, big-endian, placed in the low 24 bits. For example, 00 00 01 gives 1.
		/// The version argument does not affect the result.
		/// </summary>
		public static uint ReadFlags(Stream pInputFile, byte version)
		{
			uint flags = 0;
			byte[] temp_flags = new byte[3];
           
            pInputFile.Read(temp_flags, 0, 3);
            var buf = new byte[4];
            int i = 0;
			for (; i < 3; i++)
			{
				byte val = temp_flags[i];
				buf[i + 1] = val;
			}
            flags = (uint)buf[0] << 24 | (uint)buf[1] << 16 | (uint)buf[2] << 8 | (uint)buf[3];
			return flags;
		}
        /// <summary>
        /// In the constructors all atoms save their header info. The Skip function will all the atom to be skipped.
        /// </summary>
        /// <param name="pInputFile"></param>
        public void Skip(Stream pInputFile)
		{
	        // Seeks from the saved header offset, so this works wherever the stream was left
	        // inside the box.
	        pInputFile.Seek(m_offset + m_size, SeekOrigin.Begin);
		}
		/// <summary>
		/// The base box only skips its body. Subclasses override this to parse their own content.
		/// </summary>
		public virtual bool Read(Stream pInputFile, CEvtalorFile evtalorFile)
		{
			Skip(pInputFile);
			return true;
		}

	
	}

}
