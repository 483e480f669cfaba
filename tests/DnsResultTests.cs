/*
 * Checks the ranking values DnsResult derives from its timings and counts, including the 9999
 * figure that marks a side with no reply and the "-" rate of a fresh result.
 */
using DnsOptimizer;
using Xunit;

namespace DnsOptimizer.Tests
{
    public class DnsResultTests
    {
        [Fact]
        public void RankingRules()
        {
            DnsResult r = new DnsResult { HotAvg = 20, ColdAvg = 40, OkCount = 23, FailCount = 1 };
            Assert.Equal(30, r.Combined);
            Assert.Equal(60, r.SortKey);
            Assert.Equal("95%", r.Rate);

            // Either side without a reply makes the whole candidate unavailable.
            Assert.Equal(9999, new DnsResult { HotAvg = 9999, ColdAvg = 40 }.Combined);
            Assert.Equal(9999, new DnsResult { HotAvg = 20, ColdAvg = 9999 }.Combined);
            Assert.Equal("-", new DnsResult().Rate);
        }
    }
}
