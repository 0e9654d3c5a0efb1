/*
 * Exercises the HTTP listener end to end through TestBase helpers. It covers health and 404
 * routing, the Error state when the port is already taken, and a delayed restart that moves the
 * listener to a new port.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BootTask.Common;
using BootTask.Server.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BootServer.Tests
{
    public class ApiServerTests : TestBase
    {
        [Fact]
        public void Health_AnswersWithVersion_OtherPaths404()
        {
            ApiServer.Start();
            Assert.Equal(ServiceState.Running, ApiServer.State);
            var res = Get(Url("/api/health"));
            Assert.Equal(200, res.status);
            // Pins the exact version string returned in the health reply.
            Assert.Equal("2.1.8", (string)JObject.Parse(res.body)["version"]);
            Assert.Equal(404, Get(Url("/api/nothing")).status);
        }

        [Fact]
        public void PortTaken_GivesErrorState()
        {
            // Holding the configured port on loopback makes the listener fail to start, so Start
            // must record Error and a message instead of throwing.
            var blocker = new TcpListener(IPAddress.Loopback, SettingsManager.Port);
            blocker.Start();
            try
            {
                ApiServer.Start();
                Assert.Equal(ServiceState.Error, ApiServer.State);
                Assert.False(string.IsNullOrEmpty(ApiServer.LastError));
            }
            finally { blocker.Stop(); }
        }

        [Fact]
        public void RestartDeferred_PicksUpChangedPort()
        {
            ApiServer.Start();
            SettingsManager.Port = FreePort();
            ApiServer.RestartDeferred(50);
            // The restart happens later on another thread, so this polls up to 100 times at 50 ms,
            // about five seconds. A failed request counts as status 0.
            for (int i = 0; i < 100 && HealthStatus() != 200; i++) Thread.Sleep(50);
            Assert.Equal(200, HealthStatus());
        }

        static int HealthStatus()
        {
            try { return Get(Url("/api/health")).status; }
            catch (WebException) { return 0; }
        }
    }
}
