/*
 * Reads a track header from a stream and keeps the track id, alternate group, masked flags, width
 * and height as public fields. Read takes the version byte and flags first. The version decides
 * whether the time fields are 64-bit or 32-bit. Every other value is read only to advance the
 * stream to the next field.
 */
using System.IO;

namespace Evtalor.AAXSDKNet
{
	// CtkhdAtom 
	internal class CtkhdAtom : CAtom
	{
		public CtkhdAtom( long offset, uint size, uint type ) : base( offset, size, type )
		{
		}

		// Override Read function.
		public override bool Read( Stream pInputFile, CEvtalorFile evtalorFile )
		{
			byte ulVersion;
			uint ulFlags;

			ulVersion = CAtom.ReadVersion( pInputFile );
			ulFlags = CAtom.ReadFlags( pInputFile, ulVersion );

			uint ulCreationTime;
			uint ulModificationTime;
			uint ulTrackID;
			uint ulDuration;
			uint ulTrackStartTime;
						
			if( ulVersion == 1 )
			{
				// In version 1 the times are 64-bit, and these casts keep only their low 32 bits,
				// so a value above 4294967295 wraps.
				ulCreationTime = ( uint )Utilities.ReadULongLong( pInputFile );
				ulModificationTime = ( uint )Utilities.ReadULongLong( pInputFile );
				ulTrackID = Utilities.ReadULong( pInputFile );
				ulDuration = Utilities.ReadULong( pInputFile );
				ulTrackStartTime = ( uint )Utilities.ReadULongLong( pInputFile );
			}
			else
			{
				ulCreationTime = Utilities.ReadULong( pInputFile );
				ulModificationTime = Utilities.ReadULong( pInputFile );
				ulTrackID = Utilities.ReadULong( pInputFile );
				ulDuration = Utilities.ReadULong( pInputFile );
				ulTrackStartTime = Utilities.ReadULong( pInputFile );
			}

			// Skips 8 bytes after the time fields; every read below depends on the stream landing
			// here.
			pInputFile.Seek( 8, SeekOrigin.Current );

			ushort uhVolume1;
			ushort uhAlternateGroup;
			ushort uhVolumeSet;
			ushort uhReserved;

			uhVolume1 = Utilities.ReadUShort( pInputFile );
			uhAlternateGroup = Utilities.ReadUShort( pInputFile );
			uhVolumeSet = Utilities.ReadUShort( pInputFile );
			uhReserved = Utilities.ReadUShort( pInputFile );

			uint[] ulMatrix = new uint[9];

			for( int i = 0; i < 9; i++ )
			{
				ulMatrix[i] = Utilities.ReadULong( pInputFile );
			}

			uint ulWidth;
			uint ulHeight;

			ulWidth = Utilities.ReadULong( pInputFile );
			ulHeight = Utilities.ReadULong( pInputFile );
						
			m_ulTrackID = ulTrackID;
			m_ulAlternateGroup = uhAlternateGroup;
			// The mask clears bits 4 to 7, so AUD_TRACK_INITIAL_INDEX (0x10) and AUD_TRACK_QUALITY
			// (0xC0) are never kept in m_ulTrackFlags; for example, flags 0x2013 become 0x2003.
			m_ulTrackFlags = ulFlags & 0xFFFFFF0F;
			m_ulWidth = ulWidth;
			m_ulHeight = ulHeight;
			
			return true;
		}

		public const int AUD_TRACK_ENABLED = 0x1;
		public const int AUD_TRACK_INITIAL_INDEX = 0x00000010;
		public const int AUD_TRACK_QUALITY = 0x000000C0;
		public const int AUD_TRACK_DEFAULT = 0x00001000;
		public const int AUD_TRACK_ENCRYPTED = 0x00002000;

		public uint m_ulTrackID;
		public uint m_ulTrackFlags;		
		public uint m_ulAlternateGroup;
		public uint m_ulWidth;
		public uint m_ulHeight;
	};

}
