/*
 * Wraps a 32-bit atom type code built from four characters packed high byte first. It gives the
 * code value equality, so tags compare and hash by code, and ToString turns the code back into
 * text through CAtom.AtomType.
 */
namespace Evtalor.AAXSDKNet
{
	// unique tag/atom id
	internal class TAG
	{
		public static TAG AUD_UNKNOWN_DATA = new TAG( 0, 0, 0, 0 );

		public static TAG AUD_MPEG4_AUDIO = new TAG( 'm', 'p', '4', 'a' );
		public static TAG AUD_AAC_AUDIO = new TAG( 'a', 'a', 'v', 'd' );
		public static TAG AUD_MP3_AUDIO = new TAG( 'm', 'p', '3', ' ' );

		public static TAG AUD_JPEG_IMAGE = new TAG( 'j', 'p', 'e', 'g' );
		public static TAG AUD_TEXT_DATA = new TAG( 't', 'e', 'x', 't' );
		public static TAG AUD_LINK_DATA = new TAG( 't', 'x', '3', 'g' );

		public TAG( uint tag )
		{
			m_tag = tag;
		}

		public TAG( uint w, uint x, uint y, uint z )
		{
			// Only the low byte of each argument is kept; for example, 'm','p','4','a' (0x6D,
			// 0x70, 0x34, 0x61) pack to 0x6D703461.
			m_tag = ( ( w & 0xFF ) << 24 ) | ( ( x & 0xFF ) << 16 ) |
				( ( y & 0xFF ) << 8 ) | ( z & 0xFF );
		}

		public override int GetHashCode()
		{
			// The hash is the code reinterpreted as an int, so tags with equal codes hash alike.
			return ( int )m_tag;
		}

		public override bool Equals(System.Object obj)
		{
			if( !( obj is TAG ) )
				return false;
			else
				return Equals( ( TAG )obj );
		}

		public bool Equals( TAG other )
		{
			if( ReferenceEquals( other, null ) || m_tag != other.m_tag )
				return false;
			else
				return m_tag.Equals( other.m_tag );
		}

		/// <summary>
		/// Two nulls are equal; a null and a tag are not.
		/// </summary>
		public static bool operator == ( TAG tag1, TAG tag2 )
		{
			return ReferenceEquals( tag1, null ) ? ReferenceEquals( tag2, null ) : tag1.Equals( tag2 );
		}

		public static bool operator != ( TAG tag1, TAG tag2 )
		{
			return !( tag1 == tag2 );
		}

		public override string ToString()
		{
			return CAtom.AtomType(m_tag);
		}

		// tag value
		public uint m_tag;
	};

}
