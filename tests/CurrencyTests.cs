/*
 * Checks that a known currency code yields its symbol, and an unknown one false with a null
 * symbol.
 */
using Xunit;

namespace DS_Defender_VPN
{
    public class CurrencyTests
    {
        [Fact]
        public void KnownCodeGivesItsSymbolUnknownGivesFalse()
        {
            Assert.True(Currency.TryGetCurrencySymbol("EUR", out string euro));
            Assert.Equal("€", euro);

            Assert.False(Currency.TryGetCurrencySymbol("XYZ", out string unknown));
            Assert.Null(unknown);
        }
    }
}
