using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evtalor.Tests
{
    /// <summary>
    /// Points the registry, the local folder and the attached devices at a temporary folder,
    /// before anything reads them, and dispatches requests as the helper's Program does.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "evtalor-tests");
        public static readonly string LocalFolder = Path.Combine(Root, "local");
        public static readonly string Devices = Path.Combine(Root, "devices");

        static TestEnvironment()
        {
            // What the last run left is cleared first.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("STUB_LOCAL_FOLDER", LocalFolder);
            Environment.SetEnvironmentVariable("STUB_DEVICES", Devices);
        }

        public static string NewFolder(string name)
        {
            var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Sends a request through the helper's own command table, as Program does.
        /// </summary>
        public static JObject Dispatch(string command, string json)
        {
            var commands = (ValsaRex.ICommandInterface[])typeof(ValsaRex.ICommandInterface).Assembly.GetType("ValsaRex.Program")
                .GetField("Commands", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return JObject.Parse(commands.First(c => c.Supports(command)).Process(json));
        }

        /// <summary>
        /// A minimal .aa title: header, section table, a metadata section and a file-info
        /// section holding the duration in seconds.
        /// </summary>
        public static byte[] AaTitle(string title, string productId, uint durationSeconds)
        {
            var fields = new[] { ("title", title), ("author", "Ann Author"), ("narrator", "Ned Narrator"), ("product_id", productId), ("codec", "mp332") };
            var meta = AaxBuilder.Concat(AaxBuilder.U32((uint)fields.Length), AaxBuilder.Concat(fields.Select(f => AaxBuilder.Concat(
                new byte[] { 0 }, AaxBuilder.U32((uint)f.Item1.Length), AaxBuilder.U32((uint)f.Item2.Length), Encoding.ASCII.GetBytes(f.Item1), Encoding.ASCII.GetBytes(f.Item2))).ToArray()));
            var info = AaxBuilder.Concat(new byte[62], AaxBuilder.U32(durationSeconds), new byte[10]);
            uint metaAt = 16 + 24, infoAt = metaAt + (uint)meta.Length, total = infoAt + (uint)info.Length;
            return AaxBuilder.Concat(AaxBuilder.U32(total), AaxBuilder.U32(0), AaxBuilder.U32(2), new byte[4],
                AaxBuilder.U32(2), AaxBuilder.U32(metaAt), AaxBuilder.U32((uint)meta.Length), AaxBuilder.U32(3), AaxBuilder.U32(infoAt), AaxBuilder.U32((uint)info.Length), meta, info);
        }

        public static byte[] PositionRecord(uint position, bool playedThrough)
        {
            return AaxBuilder.Concat(AaxBuilder.U32(1), AaxBuilder.U32(position), AaxBuilder.U32(playedThrough ? 1u : 0u), AaxBuilder.U32(0));
        }
    }
}
