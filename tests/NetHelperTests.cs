using System;
using System.IO;
using DnsOptimizer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DnsOptimizer.Tests
{
    // The WMI stand-in's table beside the tests, put back as it was when the test ends.
    public class AdapterTable : IDisposable
    {
        public static readonly string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adapters.txt");
        /// <summary>
        /// The snapshot is taken at construction, so Dispose restores the content as it was before
        /// the using block.
        /// </summary>
        private readonly string original = File.ReadAllText(Path);

        /// <summary>
        /// Each row ends with a newline, the last one included.
        /// </summary>
        public void Write(params string[] rows) { File.WriteAllText(Path, string.Join("\n", rows) + "\n"); }

        public void Dispose() { File.WriteAllText(Path, original); }
    }

    public class NetHelperTests
    {
        [Fact]
        public void StartPicksAdapterWithGateway()
        {
            NetHelper.AdapterInfo a = NetHelper.GetActiveAdapter();
            Assert.Equal("Loopback Ethernet Adapter", a.Description);
            Assert.Equal(new[] { "127.0.0.1", "::1" }, a.DnsServers.ToArray());
        }

        [Fact]
        public void ApplySetsServersInOrder()
        {
            using (new AdapterTable())
            {
                // The stored list must read back in the order it was given, not sorted.
                NetHelper.ApplyDns(NetHelper.GetActiveAdapter(), new[] { "127.0.0.3", "127.0.0.2" });
                Assert.Equal(new[] { "127.0.0.3", "127.0.0.2" }, NetHelper.GetActiveAdapter().DnsServers.ToArray());
            }
        }

        [Fact]
        public void ResetClearsServers()
        {
            using (new AdapterTable())
            {
                NetHelper.ResetDns(NetHelper.GetActiveAdapter());
                Assert.Empty(NetHelper.GetActiveAdapter().DnsServers);
            }
        }

        [Fact]
        public void ApplyFindsOnlyItsOwnRow()
        {
            using (AdapterTable table = new AdapterTable())
            {
                table.Write("a'b\tQuote\tTRUE\t127.0.0.1\t", "a\\'b\tBackslash\tTRUE\t127.0.0.1\t");
                NetHelper.AdapterInfo missing = new NetHelper.AdapterInfo { SettingId = "{none}" };
                // An ID that matches no row must throw rather than do nothing.
                Exception ex = Assert.Throws<Exception>(delegate { NetHelper.ApplyDns(missing, new[] { "127.0.0.2" }); });
                Assert.Equal("未找到对应的网卡配置对象", ex.Message);

                NetHelper.ApplyDns(new NetHelper.AdapterInfo { SettingId = "a\\'b" }, new[] { "127.0.0.2" });
                NetHelper.ApplyDns(new NetHelper.AdapterInfo { SettingId = "a'b" }, new[] { "127.0.0.3" });
                // Rows keep their order, and each one got only its own server in the last column.
                Assert.Equal(new[] { "a'b\tQuote\tTRUE\t127.0.0.1\t127.0.0.3", "a\\'b\tBackslash\tTRUE\t127.0.0.1\t127.0.0.2" },
                    File.ReadAllLines(AdapterTable.Path));
            }
        }
    }
}
