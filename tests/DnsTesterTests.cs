/*
 * Runs DnsTester.Test against real addresses. A local resolver is expected to answer all 24
 * queries. An address with nothing listening is expected to fail all 24, report 9999 for both
 * averages, and still drive the progress callback to 100.
 */
using DnsOptimizer;
using Xunit;

namespace DnsOptimizer.Tests
{
    // Needs dnsmasq with stubs/dnsmasq.conf on 127.0.0.1:53.
    public class DnsTesterTests
    {
        [Fact]
        public void AllQueriesAnsweredByLocalResolver()
        {
            DnsResult r = DnsTester.Test(new DnsCandidate("local", "127.0.0.1"), null);
            Assert.Equal(24, r.OkCount);
            Assert.Equal(0, r.FailCount);
            Assert.True(r.HotAvg < 9998 && r.ColdAvg < 9998);
        }

        [Fact]
        public void SilentServerFailsEveryQuery()
        {
            int progress = 0;
            DnsResult r = DnsTester.Test(new DnsCandidate("silent", "127.0.0.9"), delegate (int pct, string info) { progress = pct; });
            Assert.Equal(24, r.FailCount);
            Assert.Equal(9999, r.HotAvg);
            Assert.Equal(9999, r.ColdAvg);
            Assert.Equal("0%", r.Rate);
            Assert.Equal(100, progress);
        }
    }
}
