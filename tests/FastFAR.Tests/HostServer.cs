using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace FastFAR.Tests
{
    /// <summary>
    /// The stand-in server of the hosts (stubs/server/server.py) on a free local port, with the
    /// standard proxy setting pointed at it while the test runs.
    /// </summary>
    public class HostServer : IDisposable
    {
        private readonly Process process;
        private readonly IWebProxy previousProxy = WebRequest.DefaultWebProxy;

        public HostServer(params string[] arguments)
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.py");
            process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port 0 " + string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var port = process.StandardOutput.ReadLine().Split(':').Last();
            var proxy = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("http_proxy", proxy);
            WebRequest.DefaultWebProxy = new WebProxy(proxy);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("http_proxy", null);
            WebRequest.DefaultWebProxy = previousProxy;
            process.Kill();
            process.WaitForExit(5000);
        }
    }
}
