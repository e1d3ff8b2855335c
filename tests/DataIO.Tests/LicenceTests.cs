/*
 * Runs FtpLicense.Check against a local stub FTP server and against a port with nothing listening,
 * and expects false both times. FtpLicense.Servers is static, so each test saves it and restores
 * it.
 */
using System.Net;
using System.Net.Sockets;
using DataIO;
using DataIO.Stubs;
using Xunit;

namespace DataIO.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void CheckFailsWhenTheServerRefusesTheLoginPassiveThenActive()
        {
            var servers = FtpLicense.Servers;
            using (var server = new LicenceFtpServer())
            {
                try
                {
                    FtpLicense.Servers = new[] { server.Uri };
                    Assert.False(FtpLicense.Check("user", "password"));
                    // Two refused logins are expected: one passive attempt, then one active.
                    Assert.Equal(2, server.RefusedLogins);
                }
                finally
                {
                    FtpLicense.Servers = servers;
                }
            }
        }

        [Fact]
        public void CheckFailsWithoutThrowingWhenNoServerAnswers()
        {
            var servers = FtpLicense.Servers;
            // Port 0 asks the system for a free port. Stopping the listener leaves that port
            // closed, so no server answers.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            try
            {
                FtpLicense.Servers = new[] { $"ftp://127.0.0.1:{port}/" };
                Assert.False(FtpLicense.Check("user", "password"));
            }
            finally
            {
                FtpLicense.Servers = servers;
            }
        }
    }
}
