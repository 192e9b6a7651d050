/*
 * Parses a table of sample-count and sample-delta pairs from a stream and keeps it for GetEntries.
 * Read consumes version and flags, then an entry count. On a seekable stream it returns false if
 * that count needs more bytes than remain. Otherwise it fills the array in file order.
 */
using System.IO;

namespace Evtalor.AAXSDKNet
{
	// CsttsAtom 
	internal class CsttsAtom : CAtom
	{
		public struct STTS_ENTRY
		{
			public uint ulSampleCount;
			public uint ulSampleDelta;
		};

		public CsttsAtom( long offset, uint size, uint type ) : base( offset, size, type )
		{
		}

		public STTS_ENTRY[] GetEntries()
		{
			// Returns null until Read has run past the size check.
			return m_entries;
		}

		public override bool Read( Stream pInputFile, CEvtalorFile evtalorFile )
		{
			byte ulVersion;
			uint ulFlags;

			CAtom.ReadVersionAndFlags( pInputFile, out ulVersion, out ulFlags );

			uint ulEntryCount = Utilities.ReadULong( pInputFile );

			// each entry holds a sample count and a sample delta (8 bytes)
			if( pInputFile.CanSeek && ( long )ulEntryCount * 8 > pInputFile.Length - pInputFile.Position )
				return false;

			m_entries = new STTS_ENTRY[ulEntryCount];

			for( uint i = 0; i < ulEntryCount; i++ )
			{
				uint ulSampleCount = Utilities.ReadULong( pInputFile );
				uint ulSampleDelta = Utilities.ReadULong( pInputFile );

				m_entries[i].ulSampleCount = ulSampleCount;
				m_entries[i].ulSampleDelta = ulSampleDelta;
			}
			return true;
		}

		STTS_ENTRY[] m_entries = null;
	};

}
