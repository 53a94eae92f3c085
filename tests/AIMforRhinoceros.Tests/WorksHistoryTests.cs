using System;
using System.IO;
using System.Linq;
using Welrolio.Runtime.Windows;
using Xunit;

namespace AIMforRhinoceros.Tests
{
    public sealed class WorksHistoryTests : IDisposable
    {
        private readonly string _directory = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "aim-works-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_directory, true);

        // saveWork 的写入方式：{ts}.sawj，先检查容量再原子写入
        private void SaveWork(long ts, string json)
        {
            BridgePayloadPolicy.ParseWorkJson(json, out var bytes);
            var path = Path.Combine(_directory, ts + JavascriptFunctionInterop.WORK_FILE_EXT);
            BridgePayloadPolicy.ValidateWorkDirectoryCapacity(_directory, path, bytes,
                BridgePayloadPolicy.MaximumWorkDirectoryBytes, BridgePayloadPolicy.MaximumWorkFileCount);
            BridgePayloadPolicy.WriteWorkFileAtomically(path, json);
        }

        [Fact]
        public void SavedWorksAreListedNewestFirstInPages()
        {
            for (var ts = 1; ts <= 5; ts++) SaveWork(ts, $"{{\"ts\":{ts},\"v\":\"old\"}}");
            SaveWork(3, "{\"ts\":3,\"v\":\"new\"}");
            File.WriteAllText(Path.Combine(_directory, "note.txt"), "{}");
            File.WriteAllText(Path.Combine(_directory, "cover.sawj"), "{}");
            File.WriteAllText(Path.Combine(_directory, "9.sawj"), "not json");
            Assert.Empty(Directory.GetFiles(_directory, "*.tmp"));

            var first = BridgePayloadPolicy.ReadWorkPage(_directory, 1, 2);
            Assert.Equal(new long[] { 5, 4 }, first.Works.Select(work => (long)work["ts"]));
            Assert.Equal(5, first.Total);
            Assert.Equal(3, first.MaximumPage);

            var second = BridgePayloadPolicy.ReadWorkPage(_directory, 2, 2);
            Assert.Equal("new", (string)second.Works[0]["v"]);
            Assert.Equal(new long[] { 1 }, BridgePayloadPolicy.ReadWorkPage(_directory, 3, 2).Works.Select(work => (long)work["ts"]));

            var past = BridgePayloadPolicy.ReadWorkPage(_directory, 4, 2);
            Assert.Empty(past.Works);
            Assert.Equal(5, past.Total);
        }

        [Theory]
        [InlineData(" ")]
        [InlineData("[1]")]
        [InlineData("null")]
        [InlineData("{\"ts\":")]
        public void ParseWorkJsonRefusesWhatIsNotAJsonObject(string json)
        {
            Assert.Throws<FormatException>(() => BridgePayloadPolicy.ParseWorkJson(json));
        }

        [Fact]
        public void ParseWorkJsonRefusesTooDeepAndTooLargeJson()
        {
            var deep = new string('[', 70) + new string(']', 70);
            Assert.Throws<FormatException>(() => BridgePayloadPolicy.ParseWorkJson("{\"a\":" + deep + "}"));
            var large = "{\"a\":\"" + new string('x', (int)BridgePayloadPolicy.MaximumWorkJsonBytes) + "\"}";
            Assert.Throws<ArgumentException>(() => BridgePayloadPolicy.ParseWorkJson(large));
        }

        [Fact]
        public void CapacityRefusesNewWorksOverTheCountOrSizeButAllowsARewrite()
        {
            SaveWork(1, "{\"ts\":1}");
            SaveWork(2, "{\"ts\":2}");
            var existing = Path.Combine(_directory, "2.sawj");
            var newPath = Path.Combine(_directory, "3.sawj");

            Assert.Throws<InvalidOperationException>(() =>
                BridgePayloadPolicy.ValidateWorkDirectoryCapacity(_directory, newPath, 8, 1000, 2));
            BridgePayloadPolicy.ValidateWorkDirectoryCapacity(_directory, existing, 8, 1000, 2);
            Assert.Throws<InvalidOperationException>(() =>
                BridgePayloadPolicy.ValidateWorkDirectoryCapacity(_directory, newPath, 8, 16, 10));
        }
    }
}
