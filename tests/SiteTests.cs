/*
 * Tests the web site end to end: a shared fixture starts it through a shell script on free local
 * ports, waits until it answers and stops it after the class's tests. The tests fetch the home
 * page and post return forms to DecryptReturnedPaymentInfor, then check status codes and page
 * content.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>The site as start-site.sh serves it, on a free port, for the tests of one class.</summary>
    public class Site : IDisposable
    {
        private readonly Process server;
        /// <summary>
        /// The 60-second timeout bounds each request, including the first one, which may wait on
        /// view compilation.
        /// </summary>
        public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public Site()
        {
            // The script sits four directories above the test output directory.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../start-site.sh"));
            int port = FreePort();
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + script + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["SITE_PORT"] = port.ToString();
            // Both ports are chosen afresh for each run and handed to the script through
            // environment variables.
            start.EnvironmentVariables["FASTCGI_PORT"] = FreePort().ToString();
            server = Process.Start(start);
            Client.BaseAddress = new Uri("http://127.0.0.1:" + port + "/");

            // The first request waits for Razor to compile the view.
            DateTime giveUp = DateTime.Now.AddSeconds(90);
            // Polls every half second for up to 90 seconds, and gives up early if the script
            // exits.
            while (!Answers())
            {
                if (DateTime.Now > giveUp || server.HasExited)
                {
                    // xunit does not dispose a fixture whose constructor throws: stop the servers here.
                    Dispose();
                    throw new InvalidOperationException("the site did not start");
                }
                Thread.Sleep(500);
            }
        }

        private bool Answers()
        {
            try
            {
                // .Result wraps connection failures and timeouts in AggregateException, which
                // counts as not answering yet; a status other than 200 also returns false.
                return Client.GetAsync("").Result.StatusCode == HttpStatusCode.OK;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        private static int FreePort()
        {
            // Binding to port 0 makes the OS assign an unused loopback port, which is read and
            // then released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public HttpResponseMessage PostReturn(Dictionary<string, string> fields)
        {
            // Posts the fields form-encoded to the return action and blocks until the response
            // arrives.
            return Client.PostAsync("Home/DecryptReturnedPaymentInfor", new FormUrlEncodedContent(fields)).Result;
        }

        public void Dispose()
        {
            // SIGTERM, so that the script stops nginx and fastcgi-mono-server4 too.
            Process.Start("kill", server.Id.ToString()).WaitForExit();
            // Waits up to 30 seconds for the script to finish stopping the servers.
            server.WaitForExit(30000);
        }
    }

    public class SiteTests : IClassFixture<Site>
    {
        /// <summary>
        /// 128 zero bytes in base64, the size of a 1024-bit RSA signature but not one the gateway
        /// made.
        /// </summary>
        private static readonly string NotSigned = Convert.ToBase64String(new byte[128]);
        private readonly Site site;

        public SiteTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void HomePageShowsANewOrdersPaymentInfoAndTheSecretKey()
        {
            Regex paymentInfo = new Regex("<p id=\"payment-info\">([^<]+)</p>");
            string first = site.Client.GetStringAsync("").Result;
            string second = site.Client.GetStringAsync("").Result;

            Assert.Contains("<p id=\"secret-key\">YOUR_SECRET_KEY</p>", first);
            string firstInfo = paymentInfo.Match(first).Groups[1].Value;
            Assert.Equal(128, Convert.FromBase64String(firstInfo).Length);
            // Each page load creates a new order, so the encrypted info must change.
            Assert.NotEqual(firstInfo, paymentInfo.Match(second).Groups[1].Value);
        }

        [Fact]
        public void ReturnNotSignedByTheGatewayIsRefused()
        {
            HttpResponseMessage response = site.PostReturn(new Dictionary<string, string>
            {
                { "Payment", Convert.ToBase64String(new byte[] { 1, 2, 3 }) },
                { "Signature", NotSigned },
                { "Custom_fields", "x" },
            });

            // A bad signature gets 400, while malformed input gets 500.
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public void ReturnWithAMissingOrMalformedFieldShowsTheErrorView()
        {
            // One form lacks Payment, and the other has a valid base64 Payment but a Signature
            // that is not base64; both must reach the error view.
            HttpResponseMessage missingPayment = site.PostReturn(new Dictionary<string, string> { { "Signature", NotSigned } });
            HttpResponseMessage notBase64 = site.PostReturn(new Dictionary<string, string>
            {
                { "Payment", NotSigned },
                { "Signature", "not*base64" },
            });

            foreach (HttpResponseMessage response in new[] { missingPayment, notBase64 })
            {
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("An error occurred while processing your request.", response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
