/*
 * Checks ShippingNETScale with no scale process running: model -1 over TCP returns the clock,
 * model 99 gives null, and GetInterfaceSafetyOptions reports its two lowest option bits as both
 * supported and enabled.
 */
using System;
using Xunit;

namespace ShippingNETScale.Tests
{
    public class ShippingNETScaleTests
    {
        [Fact]
        public void TestScaleOverTcpReturnsTheClock()
        {
            var before = DateTime.Now;
            // With port 0 and nothing started, model -1 still returns hour plus minute/100.
            var weight = new ShippingNETScale().Scale(-1, "TCPIP", "127.0.0.1", 0, 0, 0, 0, "N", 1, "N", true, 1000);
            var after = DateTime.Now;

            Assert.Contains(weight, new decimal?[] { before.Hour + before.Minute / 100m, after.Hour + after.Minute / 100m });
        }

        [Fact]
        public void UnknownScaleReturnsNull()
        {
            Assert.Null(new ShippingNETScale().Scale(99, "TCPIP", "127.0.0.1", 0, 0, 0, 0, "N", 1, "N", true, 1000));
        }

        [Fact]
        public void ControlIsSafeForUntrustedCallersAndData()
        {
            var riid = Guid.Empty;
            int supported;
            int enabled;

            var result = new ShippingNETScale().GetInterfaceSafetyOptions(ref riid, out supported, out enabled);

            Assert.Equal(0, result);
            // Masking with 3 checks only the two lowest bits; both must be set, while any higher
            // bits are ignored.
            Assert.Equal(3, supported & 3);
            Assert.Equal(3, enabled & 3);
        }
    }
}
