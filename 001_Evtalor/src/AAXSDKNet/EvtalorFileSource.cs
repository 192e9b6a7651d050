/*
 * Declares two plain data records: one describes a chunk with its frame sizes and offset, and one
 * describes a single frame.
 */
namespace Evtalor.AAXSDKNet
{
	internal struct ChunkHeader
	{
		public uint headerSize;
		public uint chunkType;
		public uint timeStamp;
		public uint frameNumber;
		public uint trackNumber;
		public uint chunkSize;
		public uint frameCount;
		public uint[] frameSizeList;
		public uint chunkOffset;
	};

	internal struct IEvtalorFrameInfo
	{
		public uint frameType;
		public uint timeStamp;
		public uint frameNumber;
		public uint frameSize;
		public uint frameOffset;
		public uint frameAccess;
	};
}
