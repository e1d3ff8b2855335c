// Stand-in for the licence FTP server, for tests only: it listens on 127.0.0.1 and refuses every
// login, so no licence check can pass through it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DataIO.Stubs
{
    public sealed class LicenceFtpServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private int _refusedLogins;

        public LicenceFtpServer()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public string Uri => $"ftp://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

        public int RefusedLogins => Volatile.Read(ref _refusedLogins);

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream))
            using (var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true })
            {
                try
                {
                    writer.WriteLine("220 Licence server ready");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var command = line.Split(' ')[0].ToUpperInvariant();
                        if (command == "USER")
                            writer.WriteLine("331 Password required");
                        else if (command == "PASS")
                        {
                            // Counts each PASS and answers 530 whatever the password; a real FTP
                            // server answers a correct password with 230. The refusal makes
                            // FtpWebRequest throw in FtpUtils.FtpLogin, which leaves LoginSuccess
                            // false.
                            Interlocked.Increment(ref _refusedLogins);
                            writer.WriteLine("530 Login incorrect");
                        }
                        else if (command == "QUIT")
                        {
                            writer.WriteLine("221 Goodbye");
                            return;
                        }
                        else
                            writer.WriteLine("530 Not logged in");
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
