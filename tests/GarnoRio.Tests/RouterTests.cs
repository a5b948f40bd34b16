/*
 * Checks Router's CIDR handling: splitting a list on mixed separators, and refusing malformed
 * prefixes with the bad text named in the message.
 */
using System;
using GarnoRio.Service;
using Xunit;

namespace GarnoRio.Tests
{
    public class RouterTests
    {
        [Fact]
        public void SplitCidrsTakesCommasSemicolonsAndWhiteSpace()
        {
            Assert.Equal(new[] { "10.1.0.0/16", "10.2.0.0/16", "10.3.0.0/24" }, Router.SplitCidrs(" 10.1.0.0/16,10.2.0.0/16 ;\t10.3.0.0/24 ,"));
            Assert.Empty(Router.SplitCidrs(null));
            Assert.Empty(Router.SplitCidrs("  "));
        }

        /// <summary>
        /// The cases have no prefix length, only three octets, a length over 32, and a non-numeric
        /// address.
        /// </summary>
        [Theory]
        [InlineData("10.101.97.0")]
        [InlineData("10.101.97/24")]
        [InlineData("10.101.97.0/33")]
        [InlineData("proxy/24")]
        public void BadCidrIsRefusedByName(string cidr)
        {
            var ex = Assert.Throws<FormatException>(() => Router.RemoveRoute(cidr));
            Assert.Contains(cidr, ex.Message);
        }
    }
}
