/*
 * Checks that TryAddress trims surrounding whitespace, drops leading zeros from the port and
 * accepts a bare IPv4 host, while refusing blank input, an empty, zero, out-of-range or signed
 * port, and IPv6 forms.
 */
using SyriLix.Client;
using Xunit;

namespace Almerio.Tests {
    public class CustomerModuleTests {
        [Fact]
        public void TryAddressNormalizesThePortAndRefusesWhatItsCommentLists() {
            string address;
            Assert.True(CustomerModule.TryAddress("  tecnico.exemplo.com.br:040009 ", out address));
            Assert.Equal("tecnico.exemplo.com.br:40009", address);
            Assert.True(CustomerModule.TryAddress("127.0.0.1", out address));
            Assert.Equal("127.0.0.1", address);
            foreach (string refused in new[] { "", "   ", "host:", "host:0", "host:65536", "host:+80", "::1", "[::1]:80" }) {
                Assert.False(CustomerModule.TryAddress(refused, out address), refused);
                // A refused input must also leave the out value null.
                Assert.Null(address);
            }
        }
    }
}
