/*
 * Tests the fixture's HTTP server on port 8000: it serves files relative to the working directory,
 * and answers both a missing file and a POST with a 404 whose body is JSON. The constructor takes
 * the fixture only so that xUnit starts the server first.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace DS_Defender_VPN
{
    [Collection("Server")]
    public class HttpTests
    {
        readonly HttpClient client = new HttpClient();

        public HttpTests(ServerFixture server) { }

        [Fact]
        public async Task ServesThePagesFromTheCurrentDirectory()
        {
            // A folder path gives its index.html as text/html.
            var page = await client.GetAsync("http://localhost:8000/html/");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
            Assert.Equal(File.ReadAllText("html/index.html"), await page.Content.ReadAsStringAsync());

            // The path without an extension gives the contents of stripe/success.html.
            Assert.Equal(File.ReadAllText("stripe/success.html"), await client.GetStringAsync("http://localhost:8000/stripe/success"));
        }

        [Fact]
        public async Task MissingFileAndPostAreAnsweredWithJsonErrors()
        {
            var missing = await client.GetAsync("http://localhost:8000/html/missing.js");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal("{\"statusCode\": 404, \"message\": \"Not Found\"}", await missing.Content.ReadAsStringAsync());

            // A POST to a path that serves a page on GET still gets the 404.
            var post = await client.PostAsync("http://localhost:8000/html/", new StringContent(""));
            Assert.Equal(HttpStatusCode.NotFound, post.StatusCode);
            Assert.Equal("{\"statusCode\": 404, \"message\": \"Not Found\"}", await post.Content.ReadAsStringAsync());
        }
    }
}
