/*
 * Starts a pyftpdlib FTP server as a child python3 process, serving a new temporary folder to one
 * user with write access, and blocks until its port accepts TCP connections. FtpCollection ties
 * this fixture to the "FTP" collection, so xUnit builds one instance and every test class in that
 * collection shares the same server and root folder. Tests seed and inspect server files directly
 * on disk through OnDisk. Dispose kills the process tree and deletes the folder, and the
 * constructor also calls it on a failed start before throwing with the captured server log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FTPit.Tests
{
    /// <summary>
    /// Server FTP locale (pyftpdlib) su una cartella temporanea, condiviso dalla collection "FTP".
    /// </summary>
    public class FtpServerFixture : IDisposable
    {
        /// <summary>
        /// The constructor checks this path first, so a missing interpreter gives an install hint
        /// rather than a Process.Start failure.
        /// </summary>
        private const string Python = "/usr/bin/python3";
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public string Host => "127.0.0.1";
        public int Port { get; }
        public string User => "tester";
        public string Password => "s3greta";
        public string Root { get; }

        public FtpServerFixture()
        {
            if (!File.Exists(Python))
                throw new InvalidOperationException(Python + " is missing: install python3 and python3-pyftpdlib (apt-get install -y python3-pyftpdlib).");

            // The "N" format gives 32 hex digits with no dashes, so each fixture gets its own root
            // folder.
            Root = Path.Combine(Path.GetTempPath(), "ftpit-srv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // The port is picked before the process starts because it must be passed on the
            // command line and is also used for polling.
            Port = FreePort();

            var psi = new ProcessStartInfo(Python)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Each ArgumentList entry reaches the process as one argument, so a root path
            // containing spaces needs no quoting.
            foreach (var a in new[] { "-m", "pyftpdlib", "-i", Host, "-p", Port.ToString(), "-w", "-d", Root, "-u", User, "-P", Password })
                psi.ArgumentList.Add(a);

            _process = Process.Start(psi);
            // il server scrive un log per comando: va letto, o la pipe si riempie
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // The loop polls every 100 ms, for at most 20 seconds or until the process exits.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!PortAnswers())
            {
                if (_process.HasExited || DateTime.UtcNow > deadline)
                {
                    Dispose();
                    // Waiting without a timeout also lets the asynchronous readers finish, so the
                    // log read next holds everything the process wrote.
                    _process.WaitForExit();
                    string log;
                    lock (_output) log = _output.ToString();
                    string hint = log.Contains("No module named") ? "the pyftpdlib module is missing (apt-get install -y python3-pyftpdlib). " : "";
                    throw new InvalidOperationException("The FTP server did not start: " + hint + log.Trim());
                }
                Thread.Sleep(100);
            }
        }

        private static int FreePort()
        {
            // Binding port 0 makes the OS choose a free port. The listener is then stopped so the
            // server can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private bool PortAnswers()
        {
            try
            {
                using var c = new TcpClient();
                // Wait(500) is false when the connection does not finish within 500 ms. A refused
                // connection throws from Wait and ends up in the catch.
                return c.ConnectAsync(Host, Port).Wait(500) && c.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Percorso su disco di un percorso remoto.</summary>
        public string OnDisk(string remotePath)
        {
            // The leading slashes are trimmed so that Path.Combine does not treat the path as
            // rooted and drop Root. For example, "/list/a.txt" maps to Root/list/a.txt.
            return Path.Combine(Root, remotePath.TrimStart('/'));
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                    _process.Kill(entireProcessTree: true);
                _process.WaitForExit(5000);
            }
            catch
            {
            }
            // Deletion is best-effort, so a failure here does not hide the error that led to
            // Dispose.
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    [CollectionDefinition("FTP")]
    public class FtpCollection : ICollectionFixture<FtpServerFixture>
    {
    }
}
