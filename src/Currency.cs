/*
 * Finds the display symbol for an ISO currency code by scanning the region of every specific
 * culture for a code that matches without regard to case.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace DS_Defender_VPN
{
    class Currency
    {
        public static bool TryGetCurrencySymbol(string ISOCurrencySymbol, out string symbol)
        {
            // A culture name that RegionInfo rejects becomes null and is filtered out. The first
            // match supplies the symbol; with no match, symbol stays null and false is returned.
            symbol = CultureInfo.GetCultures(CultureTypes.AllCultures)
                        .Where(c => !c.IsNeutralCulture)
                        .Select(culture =>
                        {
                            try
                            {
                                return new RegionInfo(culture.Name);
                            }
                            catch
                            {
                                return null;
                            }
                        })
                        .Where(ri => ri != null && ri.ISOCurrencySymbol.ToLower().Equals(ISOCurrencySymbol.ToLower()))
                        .Select(ri => ri.CurrencySymbol)
                        .FirstOrDefault();
            return symbol != null;
        }
    }
}
