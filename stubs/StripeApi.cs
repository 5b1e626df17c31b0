// Stand-in for Stripe's API, a billing service that is not rebuilt here: a small HttpListener on a localhost port
// that serves GET /v1/prices as Stripe's list object from the prices it is handed, and nothing else.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DS_Defender_VPN
{
    class StripeApi : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly JArray prices;

        public StripeApi(int port, params (string id, string currency, long unitAmount, string interval)[] prices)
        {
            this.prices = new JArray(prices.Select(p => new JObject
            {
                ["id"] = p.id,
                ["object"] = "price",
                ["currency"] = p.currency,
                ["unit_amount"] = p.unitAmount,
                ["recurring"] = new JObject { ["interval"] = p.interval }
            }));
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }

                using (var response = context.Response)
                {
                    string body;
                    if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/v1/prices")
                    {
                        // Every price goes out in one page with has_more false, and limit, other
                        // query values and the key are ignored; Stripe's own list pages 10 items
                        // by default and refuses a request without a valid key.
                        body = new JObject { ["object"] = "list", ["data"] = prices, ["has_more"] = false, ["url"] = "/v1/prices" }.ToString();
                    }
                    else
                    {
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        body = "{\"error\": {\"type\": \"invalid_request_error\", \"message\": \"Unrecognized request URL\"}}";
                    }
                    var buffer = Encoding.UTF8.GetBytes(body);
                    response.ContentType = "application/json";
                    response.ContentLength64 = buffer.Length;
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
