using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evtalor.AAXSDKNet;
using Xunit;

namespace Evtalor.Tests
{
    public class AudiobookFileTests
    {
        static AAXFile Open(AaxBuilder builder)
        {
            var file = CAAXFileFactory.CreateAAXFile();
            file.Open(builder.Open());
            return file;
        }

        static byte[] Next(AAXFile file, ref byte[] buf)
        {
            int size = file.GetEncodedAudio(ref buf);
            return buf.Take(size).ToArray();
        }

        static AudErrorCodeAssert Fails(Action action) => new AudErrorCodeAssert(Assert.Throws<AAXSDKException>(action).GetError());

        public class AudErrorCodeAssert
        {
            public readonly AAXSDKException.AudErrorCode Code;
            public AudErrorCodeAssert(AAXSDKException.AudErrorCode code) { Code = code; }
        }

        [Fact]
        public void OpenReadsPropertiesAndMetadata()
        {
            var builder = new AaxBuilder();
            builder.Metadata["\u00a9nam"] = "Der Weg nach S\u00fcden";
            var file = Open(builder);
            Assert.Equal(8u * 1024 * 1000 / 22050, file.DurationMS);
            Assert.Equal(32000u, file.AvgBitrate);
            Assert.Equal(64000u, file.MaxBitrate);
            Assert.Equal(1u, file.AudioChannels);
            Assert.Equal(22050u, file.SampleRate);
            Assert.False(file.DRMProtected);
            Assert.Equal("AAX_22_32", file.CDEFormat);
            Assert.True(file.FullyDownloaded);
            Assert.Equal("Der Weg nach S\u00fcden", file.Title);
            Assert.Equal("Road", file.ShortTitle);
            Assert.Equal("Ann Author", file.Author);
            Assert.Equal("Ned Narrator", file.Narrator);
            Assert.Equal("Some Provider", file.Provider);
            Assert.Equal("(c) 2019", file.Copyright);
            Assert.Equal("A long description", file.Descripion);
            Assert.Equal("Short", file.ShortDescripion);
            Assert.Equal("BK_ROAD_000001", file.ProductID);
            Assert.Equal("B00ROAD001", file.ASIN);
            Assert.Equal("CR!ABC:2", file.GUID);
            Assert.Equal("2", file.Version);
            Assert.Equal("Audiobook", file.Type);
            Assert.Equal(new DateTime(2019, 1, 1), file.PublishedDate);
            Assert.Equal(new byte[] { 0x13, 0x88 }, file.AudioSpecificConfig);
            // trkn: track 3 of 10, big-endian as the container stores it
            Assert.Equal(0x0003000Au, ((CEvtalorFile)file).GetMetadata(CMetadata.AUD_TAG_TRACK_NUMBER).getNumberMetadata());
            Assert.True(CMetadata.AUD_TAG_TITLE != null && !(CMetadata.AUD_TAG_TITLE == null) && !CMetadata.AUD_TAG_TITLE.Equals((TAG)null));
        }

        [Fact]
        public void ATruncatedDownloadIsNotFullyDownloaded()
        {
            var bytes = new AaxBuilder().Build();
            var file = CAAXFileFactory.CreateAAXFile();
            file.Open(new MemoryStream(bytes, 0, bytes.Length - 10));
            Assert.False(file.FullyDownloaded);
        }

        [Fact]
        public void ChaptersGiveTitlesStartsAndSeek()
        {
            var file = Open(new AaxBuilder());
            Assert.Equal(3u, file.GetChapterCount());
            var second = file.GetChapterInfo(1);
            Assert.Equal("Middle", second.Title);
            Assert.Equal(2u * 1024 * 1000 / 22050, second.ChapterOffset);
            Assert.Equal(6u * 1024 * 1000 / 22050, file.GetChapterInfo(2).ChapterOffset);

            file.SeekToChapter(2);
            Assert.Equal(file.GetChapterInfo(2).ChapterOffset, file.Position);
            Assert.Equal(2u, ((CEvtalorAudioFile)file).AAXGetCurrentChapter());
            var buf = new byte[0];
            file.EnableADTSHeaders = false;
            Assert.Equal(new AaxBuilder().Frame(6), Next(file, ref buf));

            Assert.Throws<IndexOutOfRangeException>(() => file.GetChapterInfo(3));
            Assert.Throws<IndexOutOfRangeException>(() => file.SeekToChapter(3));
        }

        [Fact]
        public void CoverArtIsLocatedAndSaved()
        {
            var builder = new AaxBuilder();
            var file = Open(builder);
            file.GetCoverArtInfo(out uint offset, out uint length);
            Assert.Equal((uint)builder.Cover.Length, length);
            Assert.Equal(builder.Build().Skip((int)offset).Take((int)length), builder.Cover);
            var saved = new MemoryStream();
            Assert.Equal(length, file.SaveCoverArt(saved));
            Assert.Equal(builder.Cover, saved.ToArray());
            var cover = new MemoryStream();
            ((CEvtalorFile)file).GetMetadata(CMetadata.AUD_TAG_COVER_ART).getBinaryMetadata().CopyTo(cover);
            Assert.Equal(builder.Cover, cover.ToArray());
        }

        [Fact]
        public void EncodedAudioComesFrameByFrameWithOrWithoutAdts()
        {
            var builder = new AaxBuilder();
            var file = Open(builder);
            var buf = new byte[4];
            int size = file.GetEncodedAudio(ref buf);
            var frame = builder.Frame(0);
            Assert.Equal(frame.Length + 7, size);
            // ADTS: sync word, AAC LC, 22050 Hz (index 7), mono, frame length with the header
            Assert.Equal(new byte[] { 0xFF, 0xF9, 0x5C, 0x40 }, buf.Take(4).ToArray());
            Assert.Equal(size, ((buf[3] & 3) << 11) | (buf[4] << 3) | (buf[5] >> 5));
            Assert.Equal(frame, buf.Skip(7).Take(frame.Length).ToArray());

            file.EnableADTSHeaders = false;
            for (int i = 1; i < builder.FrameCount; i++)
                Assert.Equal(builder.Frame(i), Next(file, ref buf));
            Assert.Equal(AAXSDKException.AudErrorCode.AUD_AUDIO_END_OF_FILE_REACHED, Fails(() => file.GetEncodedAudio(ref buf)).Code);
            // after the end the file starts over
            Assert.Equal(builder.Frame(0), Next(file, ref buf));

            var constant = new AaxBuilder { FrameGrowth = 0 };
            file = Open(constant);
            file.EnableADTSHeaders = false;
            for (int i = 0; i < constant.FrameCount; i++)
                Assert.Equal(constant.Frame(i), Next(file, ref buf));
        }

        [Fact]
        public void PositionSeeksAndByteOffsetsMapToTimes()
        {
            var builder = new AaxBuilder();
            var file = Open(builder);
            file.EnableADTSHeaders = false;
            file.Position = 5 * 1024 * 1000 / 22050 + 1;
            Assert.Equal(5u * 1024 * 1000 / 22050, file.Position);
            var buf = new byte[0];
            Assert.Equal(builder.Frame(5), Next(file, ref buf));

            Assert.Equal(AAXSDKException.AudErrorCode.AUD_AUDIO_SEEK_OUT_OF_RANGE, Fails(() => file.Position = file.DurationMS + 100).Code);

            // two frames a chunk: an offset inside the second chunk maps to its first frame
            var chunked = new AaxBuilder { FramesPerChunk = 2 };
            file = Open(chunked);
            var bytes = chunked.Build();
            uint secondChunk = (uint)(bytes.Length - Enumerable.Range(2, 6).Sum(i => chunked.Frame(i).Length) - 9 - 11);
            Assert.Equal(0u, file.ByteOffsetToTimeOffset(10));
            Assert.Equal(2u * 1024 * 1000 / 22050, file.ByteOffsetToTimeOffset(secondChunk + 1));
            Assert.Equal(file.DurationMS, file.ByteOffsetToTimeOffset((uint)bytes.Length));
        }

        [Fact]
        public void ProtectedFramesAreDecryptedAfterAuthentication()
        {
            var builder = new AaxBuilder { Protected = true };
            var file = Open(builder);
            Assert.True(file.DRMProtected);
            var records = AaxBuilder.Concat(AaxBuilder.ActivationRecord(new byte[] { 1, 2, 3, 4 }), AaxBuilder.ActivationRecord(AaxBuilder.ActivationBytes));
            file.AAXAuthenticate(records, new byte[20]);
            file.EnableADTSHeaders = false;
            var buf = new byte[0];
            for (int i = 0; i < builder.FrameCount; i++)
                Assert.Equal(builder.Frame(i), Next(file, ref buf));
        }

        [Fact]
        public void ProtectedReadsAreRefusedWithoutTheRightActivation()
        {
            var file = Open(new AaxBuilder { Protected = true });
            var buf = new byte[0];
            Assert.Equal(AAXSDKException.AudErrorCode.AUD_DEVICE_NOT_ACTIVATED_FOR_THIS_FILE, Fails(() => file.GetEncodedAudio(ref buf)).Code);
            Assert.Equal(AAXSDKException.AudErrorCode.AUD_DEVICE_NOT_ACTIVATED_FOR_THIS_FILE,
                Fails(() => file.AAXAuthenticate(AaxBuilder.ActivationRecord(new byte[] { 0x1C, 0xEB, 0x00, 0xDB }), null)).Code);
            Assert.Equal(AAXSDKException.AudErrorCode.AUD_DEVICE_NOT_ACTIVATED_FOR_THIS_FILE, Fails(() => file.GetEncodedAudio(ref buf)).Code);
        }

        [Fact]
        public void SynchronizedImagesAndLinksAreCountedWithFrameInfo()
        {
            var builder = new AaxBuilder();
            var file = (CEvtalorAudioFile)Open(builder);
            Assert.True(file.SynchronizedImages);
            Assert.Equal(2u, file.GetSynchronizedImageCount());
            var second = file.GetSynchronizedImageInfo(1);
            var bytes = builder.Build();
            Assert.Equal(5u, second.Size);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 2, 2, 2 }, bytes.Skip((int)second.Offset).Take(5));
            Assert.Equal(3u * 1024 * 1000 / 22050, second.StartTime);

            Assert.Equal(1u, file.AAXGetLinkCount());
            var link = file.AAXGetLinkInfo(0);
            Assert.Equal("http://link", System.Text.Encoding.ASCII.GetString(bytes, (int)link.frameOffset, (int)link.frameSize));
            Assert.Throws<IndexOutOfRangeException>(() => file.AAXGetLinkInfo(1));
        }

        [Fact]
        public void AFileWithoutFtypIsBadFormat()
        {
            var file = CAAXFileFactory.CreateAAXFile();
            var bytes = AaxBuilder.Concat(AaxBuilder.Box("free", new byte[8]), new AaxBuilder().Build());
            Assert.Equal(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT, Fails(() => file.Open(new MemoryStream(bytes))).Code);
        }

        [Fact]
        public async Task AZeroSizedBoxEndsTheSampleEntrysBoxes()
        {
            var builder = new AaxBuilder { AudioEntryExtra = AaxBuilder.Concat(AaxBuilder.U32(0), System.Text.Encoding.ASCII.GetBytes("free")) };
            var opening = Task.Run(() => Open(builder));
            // the sample entry's boxes must not be walked without end
            Assert.Same(opening, await Task.WhenAny(opening, Task.Delay(10000)));
            Assert.Equal(22050u, (await opening).SampleRate);
        }
    }
}
