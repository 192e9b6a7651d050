using System;
using System.IO;
using System.Linq;
using Evtalor.AAXSDKNet;

// Prints an audiobook file's properties, metadata and chapters. Given a file of activation
// records and a device id (hex) too, it authenticates and prints the first audio frames.
// Usage: AAXInfo.exe book.aax [records.bin deviceIdHex]
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1 && args.Length != 3)
        {
            Console.Error.WriteLine("usage: AAXInfo.exe <file> [<activation records file> <device id hex>]");
            return 2;
        }
        try
        {
            using (var stream = File.OpenRead(args[0]))
            {
                var file = CAAXFileFactory.CreateAAXFile();
                file.Open(stream);
                Console.WriteLine($"Title: {file.Title}\nAuthor: {file.Author}\nNarrator: {file.Narrator}\nASIN: {file.ASIN}");
                Console.WriteLine($"Duration: {TimeSpan.FromMilliseconds(file.DurationMS)}\nSample rate: {file.SampleRate}\nChannels: {file.AudioChannels}");
                Console.WriteLine($"Bitrate: {file.AvgBitrate} (max {file.MaxBitrate})\nFormat: {file.CDEFormat}\nProtected: {file.DRMProtected}");
                for (int i = 0; i < file.GetChapterCount(); i++)
                {
                    var chapter = file.GetChapterInfo(i);
                    Console.WriteLine($"Chapter {i + 1}: {TimeSpan.FromMilliseconds(chapter.ChapterOffset)} {chapter.Title}");
                }
                if (args.Length == 3)
                {
                    var deviceId = Enumerable.Range(0, args[2].Length / 2).Select(i => Convert.ToByte(args[2].Substring(2 * i, 2), 16)).ToArray();
                    file.AAXAuthenticate(File.ReadAllBytes(args[1]), deviceId);
                }
                var buf = new byte[0];
                for (int i = 0; i < 3; i++)
                {
                    int size = file.GetEncodedAudio(ref buf);
                    Console.WriteLine($"Frame {i}: {size} bytes, ADTS header {BitConverter.ToString(buf, 0, 7)}, data {BitConverter.ToString(buf, 7, Math.Min(8, size - 7))}");
                }
            }
            return 0;
        }
        catch (AAXSDKException e)
        {
            Console.Error.WriteLine(e.ToString());
            return 1;
        }
    }
}
