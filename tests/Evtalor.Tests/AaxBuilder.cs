using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Evtalor.Tests
{
    /// <summary>
    /// Builds small audiobook files: ftyp "aax ", moov (mvhd, an anchor audio track, chapter text,
    /// image and link tracks referenced by tref/chap, udta/meta/ilst metadata with a cover) and
    /// mdat. Protected files carry an adrm box and encrypted frames, as the format defines them.
    /// </summary>
    public class AaxBuilder
    {
        public static readonly byte[] ActivationBytes = { 0x1C, 0xEB, 0x00, 0xDA };
        public static readonly byte[] FileKey = Enumerable.Range(0x40, 16).Select(i => (byte)i).ToArray();
        static readonly byte[] FixedKey = Hex("77214d4b196a87cd520045fd20a51d67");

        public bool Protected;
        public int FramesPerChunk = 3;
        public string[] ChapterTitles = { "Opening", "Middle", "End" };
        public int[] ChapterFrames = { 2, 4, 2 };
        public byte[] Cover = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4 };
        // 0: every frame has one size, which stsz gives as its default, with no table.
        public int FrameGrowth = 9;
        public byte[] AudioEntryExtra = new byte[0];
        public Dictionary<string, string> Metadata = new Dictionary<string, string>
        {
            ["\u00a9nam"] = "The Long Road", ["@sti"] = "Road", ["\u00a9ART"] = "Ann Author", ["\u00a9nrt"] = "Ned Narrator",
            ["\u00a9pub"] = "Some Provider", ["cprt"] = "(c) 2019", ["\u00a9des"] = "A long description", ["\u00a9cmt"] = "Short",
            ["prID"] = "BK_ROAD_000001", ["CDEK"] = "B00ROAD001", ["CDET"] = "Audiobook", ["VERS"] = "2", ["AACR"] = "CR!ABC",
            ["\u00a9day"] = "2019", ["asyi"] = "1",
        };

        public int FrameCount => ChapterFrames.Sum();

        public byte[] Frame(int i) => Enumerable.Range(0, 37 + FrameGrowth * i).Select(j => (byte)(i * 31 + j * 7 + 3)).ToArray();

        public static byte[] ActivationRecord(byte[] activationBytes)
        {
            var record = Enumerable.Range(0, 70).Select(i => (byte)(0xA0 + i)).ToArray();
            for (int i = 0; i < 4; i++) record[i] = activationBytes[3 - i];
            return record;
        }

        public byte[] Build()
        {
            var ftyp = Box("ftyp", Ascii("aax "), U32(0x200), Ascii("aax "), Ascii("M4A "));
            byte[] moov = Moov(0);
            return Concat(ftyp, Moov(ftyp.Length + moov.Length + 8), Box("mdat", MdatBody()));
        }

        List<byte[]> Chunks()
        {
            var chunks = new List<byte[]>();
            for (int first = 0; first < FrameCount; first += FramesPerChunk)
                chunks.Add(Concat(Enumerable.Range(first, Math.Min(FramesPerChunk, FrameCount - first)).Select(StoredFrame).ToArray()));
            return chunks;
        }

        byte[] StoredFrame(int i)
        {
            var frame = Frame(i);
            if (!Protected) return frame;
            var iv = Sha(Seed, FileKey, FixedKey).Take(16).ToArray();
            var whole = frame.Length / 16 * 16;
            return Concat(Aes(FileKey, iv, frame.Take(whole).ToArray()), frame.Skip(whole).ToArray());
        }

        static readonly byte[] Seed = Enumerable.Range(0x60, 16).Select(i => (byte)i).ToArray();
        static readonly byte[][] Images = { new byte[] { 0xFF, 0xD8, 1, 1 }, new byte[] { 0xFF, 0xD8, 2, 2, 2 } };
        static readonly byte[] Link = Ascii("http://link");

        byte[] MdatBody() => Concat(Concat(Chunks().ToArray()), Concat(Images), Link);

        byte[] Moov(int mdatStart)
        {
            var chunks = Chunks();
            var offsets = new List<uint>();
            int at = mdatStart;
            foreach (var c in chunks) { offsets.Add((uint)at); at += c.Length; }
            int imagesAt = at, linkAt = at + Images.Sum(i => i.Length);

            int chunkCount = chunks.Count, last = FrameCount - (chunkCount - 1) * FramesPerChunk;
            var stsc = last == FramesPerChunk || chunkCount == 1
                ? Full("stsc", U32(1), U32(1), U32((uint)(chunkCount == 1 ? last : FramesPerChunk)), U32(1))
                : Full("stsc", U32(2), U32(1), U32((uint)FramesPerChunk), U32(1), U32((uint)chunkCount), U32((uint)last), U32(1));
            var audioEntry = Box(Protected ? "aavd" : "mp4a", new byte[6], U16(1), new byte[8], U16(1), U16(16), U16(0), U16(0), U32(22050u << 16),
                Full("esds", new byte[] { 3, 25, 0, 1, 0 }, new byte[] { 4, 17, 0x40, 0x15, 0, 0x18, 0 }, U32(64000), U32(32000), new byte[] { 5, 2, 0x13, 0x88 }, new byte[] { 6, 1, 2 }),
                Protected ? Box("adrm", Adrm()) : new byte[0], AudioEntryExtra);
            var audio = Trak(1, Protected ? 0x3001u : 0x1001u, 0, Box("tref", Box("chap", U32(2), U32(3), U32(4))),
                Stbl(audioEntry, Full("stts", U32(1), U32((uint)FrameCount), U32(1024)), stsc,
                    FrameGrowth == 0 ? Full("stsz", U32((uint)Frame(0).Length), U32((uint)FrameCount))
                        : Full("stsz", U32(0), U32((uint)FrameCount), Concat(Enumerable.Range(0, FrameCount).Select(i => U32((uint)Frame(i).Length)).ToArray())),
                    Full("stco", U32((uint)chunkCount), Concat(offsets.Select(U32).ToArray()))), new byte[0]);

            var text = Trak(2, 0x1, 0, new byte[0],
                Stbl(Box("text", new byte[8]), Full("stts", U32((uint)ChapterFrames.Length), Concat(ChapterFrames.Select(f => Concat(U32(1), U32((uint)f * 1024))).ToArray())),
                    Full("stsc", U32(1), U32(1), U32(1), U32(1)), Full("stsz", U32(1), U32((uint)ChapterFrames.Length)), Full("stco", U32(1), U32((uint)mdatStart))),
                Box("udta", Full("meta", Box("ilst", Concat(ChapterTitles.Select(t => Item("\u00a9nam", 1, Encoding.UTF8.GetBytes(t))).ToArray())))));
            var images = Trak(3, 0x1, 0, new byte[0],
                Stbl(Box("jpeg", new byte[8]), Full("stts", U32(1), U32(2), U32(3 * 1024)), Full("stsc", U32(1), U32(1), U32(2), U32(1)),
                    Full("stsz", U32(0), U32(2), U32((uint)Images[0].Length), U32((uint)Images[1].Length)), Full("stco", U32(1), U32((uint)imagesAt))), new byte[0]);
            var links = Trak(4, 0x1, 0, new byte[0],
                Stbl(Box("tx3g", new byte[8]), Full("stts", U32(1), U32(1), U32(1024)), Full("stsc", U32(1), U32(1), U32(1), U32(1)),
                    Full("stsz", U32(0), U32(1), U32((uint)Link.Length)), Full("stco", U32(1), U32((uint)linkAt))), new byte[0]);

            var items = Metadata.Select(m => Item(m.Key, 1, Encoding.UTF8.GetBytes(m.Value))).ToList();
            items.Add(Item("covr", 13, Cover));
            items.Add(Item("trkn", 0, Concat(U16(0), U16(3), U16(10), U16(0))));
            var mvhd = Full("mvhd", U32(0), U32(0), U32(1000), U32(0), U32(0x10000), U16(0x100), new byte[10], new byte[36], new byte[24], U32(5));
            return Box("moov", mvhd, audio, text, images, links, Box("udta", Full("meta", Box("ilst", Concat(items.ToArray())))));
        }

        static byte[] Trak(uint id, uint flags, ushort altGroup, byte[] tref, byte[] stbl, byte[] udta)
        {
            var tkhd = FullV(0, flags, "tkhd", U32(0), U32(0), U32(id), U32(0), U32(0), new byte[8], U16(0), U16(altGroup), U16(0), U16(0), new byte[36], U32(0), U32(0));
            var mdhd = Full("mdhd", U32(0), U32(0), U32(22050), U32(0), U16(0), U16(0));
            return Box("trak", tkhd, tref, Box("mdia", mdhd, Box("minf", stbl)), udta);
        }

        static byte[] Stbl(params byte[][] boxes) => Box("stbl", Full("stsd", U32(1), boxes[0]), Concat(boxes.Skip(1).ToArray()));

        static byte[] Item(string name, uint type, byte[] value) => Box(name, Box("data", U32(type), U32(0), value));

        byte[] Adrm()
        {
            var key = Sha(FixedKey, ActivationBytes);
            var iv = Sha(FixedKey, key, ActivationBytes);
            var plain = new byte[48];
            for (int i = 0; i < 4; i++) plain[3 - i] = ActivationBytes[i];
            Buffer.BlockCopy(FileKey, 0, plain, 8, 16);
            Buffer.BlockCopy(Seed, 0, plain, 26, 16);
            var blob = Concat(Aes(key.Take(16).ToArray(), iv.Take(16).ToArray(), plain), new byte[8]);
            return Concat(U32(0x38), U32(1), blob, U32(0), Sha(key.Take(16).ToArray(), iv.Take(16).ToArray()));
        }

        static byte[] Aes(byte[] key, byte[] iv, byte[] plain)
        {
            using (var aes = new AesManaged { Key = key, IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.None })
                return aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
        }

        static byte[] Sha(params byte[][] parts) { using (var sha = SHA1.Create()) return sha.ComputeHash(Concat(parts)); }

        public static byte[] Box(string type, params byte[][] parts)
        {
            var body = Concat(parts);
            return Concat(U32((uint)body.Length + 8), type.Select(c => (byte)c).ToArray(), body);
        }

        static byte[] Full(string type, params byte[][] parts) => FullV(0, 0, type, parts);

        static byte[] FullV(byte version, uint flags, string type, params byte[][] parts) =>
            Box(type, Concat(new[] { version, (byte)(flags >> 16), (byte)(flags >> 8), (byte)flags }), Concat(parts));

        public static byte[] U32(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        static byte[] U16(ushort v) => new[] { (byte)(v >> 8), (byte)v };
        static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
        public static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
        static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();

        public Stream Open() => new MemoryStream(Build(), false);
    }
}
