/*
 * Runs the StripeApi stub on a free local port, points the Stripe.net client at it, asks the
 * server for products info over the WebSocket, and checks which monthly and yearly prices it
 * offers and how it formats them. The culture is set for each test so that the currency chosen and
 * the number format follow it.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Stripe;
using Xunit;

namespace DS_Defender_VPN
{
    [Collection("Server")]
    public class PriceTests
    {
        readonly ServerFixture server;
        readonly int port;

        public PriceTests(ServerFixture server)
        {
            this.server = server;
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Port 0 makes the system choose a free port; it is released so that StripeApi can
            // bind it.
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
        }

        JToken ProductsInfo(string culture, params (string, string, long, string)[] prices)
        {
            // The default cultures apply to threads that have not set their own, including those
            // the server uses.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(culture);
            using (new StripeApi(port, prices))
            {
                StripeUtil.Init(false);
                // The key is taken after Init, and this client sends requests to the stub instead
                // of Stripe.
                StripeConfiguration.StripeClient = new StripeClient(StripeConfiguration.ApiKey, apiBase: $"http://localhost:{port}");

                server.Send("{\"method\":\"requestProductsInfo\"}");
                return server.Receive("updateProductsInfo")["args"];
            }
        }

        [Fact]
        public void PlansInDollarsAndAThirdCurrencyLeftOut()
        {
            // unit_amount counts cents: 499 gives $4.99, and the weekly yen price appears in
            // neither plan.
            var info = ProductsInfo("en-US", ("price_month", "usd", 499, "month"), ("price_week", "jpy", 500, "week"), ("price_year", "usd", 4999, "year"));

            Assert.Equal(new JObject
            {
                ["monthProduct"] = new JObject { ["price"] = "$4.99", ["localizedPrice"] = "$4.99", ["productId"] = "price_month" },
                ["yearProduct"] = new JObject { ["price"] = "$49.99", ["localizedPrice"] = "$49.99", ["productId"] = "price_year" }
            }, info);
        }

        [Fact]
        public void UsersOwnCurrencyWinsOverDollars()
        {
            // Under de-DE the euro prices are picked over dollars even where the dollar price
            // comes first, and 499 is formatted "4,99 €".
            var info = ProductsInfo("de-DE", ("month_eur", "eur", 499, "month"), ("month_usd", "usd", 599, "month"), ("year_usd", "usd", 5999, "year"), ("year_eur", "eur", 4999, "year"));

            Assert.Equal("month_eur", info["monthProduct"]["productId"]);
            Assert.Equal("4,99 €", info["monthProduct"]["price"]);
            Assert.Equal("year_eur", info["yearProduct"]["productId"]);
            Assert.Equal("49,99 €", info["yearProduct"]["price"]);
        }
    }
}
