/*
 * Checks the gateways from outside over HTTP. It covers authentication and CORS preflight, the
 * STORE2 and QUEUE2 routes, files and byte ranges under app and webui, and the announcement that
 * SAVE2 gives on the gateway whose LimitXForwardedCount is 0. All tests share one fixture, so what
 * one test stores, queues or writes stays there for the others.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace PetitGateHttpw.Tests
{
    [Collection("gateway")]
    public class ServiceRouteTests
    {
        private GatewayFixture gate;

        public ServiceRouteTests(GatewayFixture fixture)
        {
            gate = fixture;
        }

        [Fact]
        public void BasicAuthAndOptions()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, gate.Send("GET", "VERSION", user: null).StatusCode);
            // Appending "x" to "name:password" keeps the user name but spoils the password, which
            // must give 403 rather than the 401 of no credentials.
            Assert.Equal(HttpStatusCode.Forbidden, gate.Send("GET", "VERSION", user: gate.User + "x").StatusCode);
            var options = gate.Send("OPTIONS", "STORE2", user: null, setup: r => r.Headers.Add("Origin", "http://localhost"));
            Assert.Equal(HttpStatusCode.OK, options.StatusCode);
            Assert.Equal("http://127.0.0.1", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("GET, POST", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        [Fact]
        public void Store2StoresReadsAndRemoves()
        {
            Assert.Equal(HttpStatusCode.OK, gate.Send("POST", "STORE2", @"{""name"":""s1"",""value"":[""a"",""b""]}").StatusCode);
            // A second store under the same name must fail with 409, even through the longer
            // STORE2/x path.
            Assert.Equal(HttpStatusCode.Conflict, gate.Send("POST", "STORE2/x", @"{""name"":""s1"",""value"":[""c""]}").StatusCode);
            Assert.Equal(@"{""name"":""s1"",""value"":[""a"",""b""]}", gate.Text(gate.Send("GET", "STORE2/s1")));
            Assert.Equal(@"{""name"":""s1"",""value"":[""a"",""b""]}", gate.Text(gate.Send("GET", "STORE2/x/s1")));
            // After the two reads the same name gives 404, so by then the entry is gone.
            Assert.Equal(HttpStatusCode.NotFound, gate.Send("GET", "STORE2/s1").StatusCode);
        }

        [Fact]
        public void Queue2IsFirstInFirstOut()
        {
            gate.Send("POST", "QUEUE2/q1", @"{""value"":""first""}");
            // One item has a single "value" and the next a "values" list; each GET must return the
            // oldest remaining item.
            gate.Send("POST", "QUEUE2/q1", @"{""values"":[""second"",""third""]}");
            Assert.Contains(@"""value"":""first""", gate.Text(gate.Send("GET", "QUEUE2/q1")));
            Assert.Contains(@"""values"":[""second"",""third""]", gate.Text(gate.Send("GET", "QUEUE2/q1")));
            Assert.Equal(HttpStatusCode.NotFound, gate.Send("GET", "QUEUE2/never").StatusCode);
        }

        [Fact]
        public void AppServesFilesAndRanges()
        {
            // The test expects this docroot folder beside the gateway to be served under app/.
            string docroot = Path.Combine(gate.GatewayDirectory, "docroot", "t");
            Directory.CreateDirectory(docroot);
            File.WriteAllText(Path.Combine(docroot, "digits.txt"), "0123456789");
            File.WriteAllText(Path.Combine(docroot, "run.exe"), "x");

            Assert.Equal("0123456789", gate.Text(gate.Send("GET", "app/t/digits.txt")));
            // RangeHeaderValue(2, 4) asks for bytes 2 through 4 inclusive, so "234" of the ten
            // digits.
            var range = gate.Send("GET", "app/t/digits.txt", setup: r => r.Headers.Range = new RangeHeaderValue(2, 4));
            Assert.Equal(HttpStatusCode.PartialContent, range.StatusCode);
            Assert.Equal("bytes 2-4/10", range.Content.Headers.GetValues("Content-Range").Single());
            Assert.Equal("234", gate.Text(range));
            Assert.Equal(HttpStatusCode.NotFound, gate.Send("GET", "app/t/none.txt").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, gate.Send("GET", "app/t/run.exe").StatusCode);

            // A range past either end is cut to the file, a malformed one gives the whole file and
            // leaves it readable, and a file being sent can be read by a second client meanwhile (the
            // first reads only the status line, and its small receive buffer keeps the send going).
            Assert.Equal("bytes 0-9/10", gate.Send("GET", "app/t/digits.txt", setup: r => r.Headers.Range = new RangeHeaderValue(null, 100)).Content.Headers.GetValues("Content-Range").Single());
            // As the 100-byte suffix range above becomes 0-9, bytes 5 to 100 of a ten-byte file
            // are cut to 5-9.
            Assert.Equal("bytes 5-9/10", gate.Send("GET", "app/t/digits.txt", setup: r => r.Headers.Range = new RangeHeaderValue(5, 100)).Content.Headers.GetValues("Content-Range").Single());
            Assert.Equal("0123456789", gate.Text(gate.Send("GET", "app/t/digits.txt", setup: r => r.Headers.TryAddWithoutValidation("Range", "bytes=1-2-3"))));
            Assert.Equal("0123456789", gate.Text(gate.Send("GET", "app/t/digits.txt")));
            // 16 << 20 is 16,777,216 bytes, far more than the sockets buffer, so the first send
            // stays in progress.
            File.WriteAllBytes(Path.Combine(docroot, "big.txt"), new byte[16 << 20]);
            using (TcpClient first = new TcpClient() { ReceiveBufferSize = 4096 })
            {
                first.Connect("127.0.0.1", new Uri(gate.Url).Port);
                byte[] get = Encoding.ASCII.GetBytes("GET /app/t/big.txt HTTP/1.1\r\nHost: " + new Uri(gate.Url).Authority + "\r\nAuthorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(gate.User)) + "\r\n\r\n");
                first.GetStream().Write(get, 0, get.Length);
                first.GetStream().Read(new byte[12], 0, 12);
                Assert.Equal(HttpStatusCode.OK, gate.Send("GET", "app/t/big.txt").StatusCode);
            }
        }

        [Fact]
        public void WebuiServesItsFilesAndFavicon()
        {
            Assert.Contains("SeikaSan.js", gate.Text(gate.Send("GET", "webui")));
            Assert.Contains("SAVE2", gate.Text(gate.Send("GET", "webui/SeikaSan.js")));
            // Any other name under webui must be answered with the contents of damedame.txt.
            Assert.Equal(File.ReadAllText(Path.Combine(gate.GatewayDirectory, "damedame.txt")), gate.Text(gate.Send("GET", "webui/other.js")));
            var favicon = gate.Send("GET", "favicon.ico");
            Assert.Equal(HttpStatusCode.OK, favicon.StatusCode);
            Assert.Equal("image/x-icon", favicon.Content.Headers.ContentType.MediaType);
            // Unlike the docroot file above, the favicon with a malformed range must give 206.
            Assert.Equal(HttpStatusCode.PartialContent, gate.Send("GET", "favicon.ico", setup: r => r.Headers.TryAddWithoutValidation("Range", "bytes=x-")).StatusCode);
        }

        [Fact]
        public void Save2PastLimitGivesAnnouncement()
        {
            var save = gate.Send("GET", "SAVE2/2000/abc", url: gate.LimitedUrl);
            Assert.Equal("5000", save.Headers.GetValues("X-Seikaservercompact-Wavtime").Single());
            Assert.Equal(File.ReadAllBytes(Path.Combine(gate.GatewayDirectory, "limitedannounce.wav")), save.Content.ReadAsByteArrayAsync().Result);
        }
    }
}
