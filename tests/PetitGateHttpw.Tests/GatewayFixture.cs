/*
 * Runs the built programs under mono as child processes and gives tests a blocking HTTP client for
 * them. The constructor finds the repository root and starts the voice service. Then it starts
 * each gateway with a temporary copy of the shipped settings and waits until each program prints
 * its ready text. Dispose stops them by sending Enter. GatewayCollection makes xUnit share one
 * fixture among all classes of the "gateway" collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace PetitGateHttpw.Tests
{
    /// <summary>
    /// Starts the stand-in voice service and two gateways as the README does, each gateway with the
    /// shipped settings on a free loopback port; the second one with LimitXForwardedCount 0.
    /// </summary>
    public class GatewayFixture : IDisposable
    {
        public string Url;
        public string LimitedUrl;
        public string GatewayDirectory;
        public string User;
        private List<Process> processes = new List<Process>();
        private HttpClient client = new HttpClient(new HttpClientHandler() { UseProxy = false });

        public GatewayFixture()
        {
            string testDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            // The folder above the test output names the build configuration, so bin/Debug/net48
            // gives "Debug", used to find the matching builds of the other programs.
            string configuration = new DirectoryInfo(testDirectory).Parent.Name;
            string root = testDirectory;
            while (!File.Exists(Path.Combine(root, "PetitGateHttpw.slnx"))) { root = Path.GetDirectoryName(root); }
            GatewayDirectory = Path.Combine(root, "PetitGateHttpw", "bin", configuration, "net48");
            Start(Path.Combine(root, "stubs", "VoiceService", "bin", configuration, "net48", "VoiceService.exe"), "", root, "listening");
            Url = StartGateway(10);
            LimitedUrl = StartGateway(0);
        }

        private string StartGateway(int limit)
        {
            XElement settings = XElement.Load(Path.Combine(GatewayDirectory, "PetitGateHttpw.settings.xml"));
            // Port 0 lets the system pick a free port, which is read and released for the gateway
            // to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            settings.Element("ListenUrl").Value = url;
            settings.Element("LimitXForwardedCount").Value = limit.ToString();
            XElement user = settings.Element("Users").Element("User");
            // The first User element as "name:password", the form Basic authentication encodes.
            User = user.Attribute("name").Value + ":" + user.Attribute("password").Value;
            string file = Path.GetTempFileName();
            settings.Save(file);
            // The temp file is passed as args[0], which Config loads instead of the settings
            // beside the program.
            Start(Path.Combine(GatewayDirectory, "PetitGateHttpw.exe"), file, GatewayDirectory, "Press Enter");
            return url;
        }

        private void Start(string exe, string args, string workingDirectory, string ready)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, args))
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Lets Mono match file paths regardless of letter case and separator.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(info);
            processes.Add(process);
            string line;
            do
            {
                line = process.StandardOutput.ReadLine();
                if (line == null) { throw new Exception(exe + " stopped before it was ready."); }
            } while (!line.Contains(ready));
            // Keeps reading output in the background so a full pipe never blocks the child's
            // console writes.
            Task.Run(() => process.StandardOutput.ReadToEnd());
        }

        public HttpResponseMessage Send(string method, string path, string body = null, string user = "", string url = null, Action<HttpRequestMessage> setup = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), (url ?? Url) + path);
            // The default "" means the fixture's user, null sends no Authorization header, and any
            // other text is sent as given.
            string credentials = user == "" ? User : user;
            if (credentials != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            }
            if (body != null) { request.Content = new StringContent(body, Encoding.UTF8, "application/json"); }
            if (setup != null) { setup(request); }
            return client.SendAsync(request).Result;
        }

        public string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            foreach (Process process in processes)
            {
                // The empty line answers the Console.ReadLine that each program waits on before
                // shutting down; after five seconds it is killed.
                process.StandardInput.WriteLine();
                if (!process.WaitForExit(5000)) { process.Kill(); }
            }
        }
    }

    [CollectionDefinition("gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }
}
