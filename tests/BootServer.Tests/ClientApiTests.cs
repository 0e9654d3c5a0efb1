/*
 * Runs the client check-in and client-update HTTP endpoints end to end against a live ApiServer. A
 * copy of an executable is offered as the newest client. An older client's check-in must get its
 * URL and a SHA-256 that matches the downloaded bytes. A current client gets no offer but is
 * recorded online, and bad requests get 400, 403 and 404.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using BootTask.Server.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BootServer.Tests
{
    public class ClientApiTests : TestBase
    {
        [Fact]
        public void Checkin_OffersNewerClient_DownloadMatchesSha()
        {
            // The copy must exist before ClientVersionManager.Init and ApiServer.Start run; the
            // assertions below expect it to be offered as version 2.1.8.
            File.Copy(Path.Combine(BaseDir, "BootServer.exe"), Path.Combine(BaseDir, "BootClient.exe"), true);
            ClientVersionManager.Init();
            ApiServer.Start();

            var update = JObject.Parse(Get(Url("/api/checkin?name=pc-01&version=2.1.7")).body)["clientUpdate"];
            Assert.Equal("2.1.8", (string)update["version"]);
            byte[] exe;
            using (var wc = new WebClient()) exe = wc.DownloadData((string)update["url"]);
            using (var sha = SHA256.Create())
                Assert.Equal((string)update["sha256"], System.BitConverter.ToString(sha.ComputeHash(exe)).Replace("-", "").ToLowerInvariant());

            var current = Get(Url("/api/checkin?name=pc-01&version=2.1.8"));
            Assert.Equal(200, current.status);
            Assert.Equal(JTokenType.Null, JObject.Parse(current.body)["clientUpdate"].Type);
            // The check-in came from the test's loopback request, so the machine row holds
            // 127.0.0.1.
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM machines WHERE name = 'pc-01' AND ip = '127.0.0.1' AND status = 'online'"));

            // A name that is only an encoded space counts as missing.
            Assert.Equal(400, Get(Url("/api/checkin?name=%20&version=2.1.7")).status);
            Assert.Equal(403, Get(Url("/api/client-update?token=wrong")).status);
            // With the offered file gone, the correct token passes the 403 check and the request
            // reaches 404.
            File.Delete(ClientVersionManager.LatestExePath);
            Assert.Equal(404, Get(Url("/api/client-update?token=" + SettingsManager.Token)).status);
        }
    }
}
