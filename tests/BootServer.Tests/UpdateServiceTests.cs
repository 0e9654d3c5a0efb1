/*
 * Tests UpdateService against a small HttpListener on loopback that answers every request with
 * fixed bytes. A manual check must report an update for a newer manifest version and none for
 * 2.1.8. It must report failure when nothing listens. A package download must keep a file whose
 * SHA-256 matches and remove it when the hash differs.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BootTask.Server.Core;
using Xunit;

namespace BootServer.Tests
{
    public class UpdateServiceTests : TestBase
    {
        // 本机 127.0.0.1 上的小 HTTP 服务：每个请求都回同一份内容
        static HttpListener Serve(int port, byte[] body)
        {
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            new Thread(() =>
            {
                while (l.IsListening)
                {
                    try
                    {
                        var ctx = l.GetContext();
                        // The length is set before the body is written, and closing the response
                        // completes the request.
                        ctx.Response.ContentLength64 = body.Length;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                    catch { return; }
                }
            }) { IsBackground = true }.Start();
            return l;
        }

        [Fact]
        public void CheckManual_ComparesManifestVersion_FailsWhenNothingAnswers()
        {
            // The first manifest is served on the API port itself, which is free because this test
            // never starts ApiServer.
            SettingsManager.UpdateUrl = Url("/latest.json");
            using (Serve(SettingsManager.Port, Encoding.UTF8.GetBytes("{\"version\":\"2.2.0\",\"notes\":\"n\"}")))
            {
                var r = UpdateService.CheckManual();
                // Version 2.2.0 counts as newer, so hasUpdate is true and the parsed manifest is
                // returned.
                Assert.True(r.ok && r.hasUpdate);
                Assert.Equal("2.2.0", r.manifest.version);
            }
            // A second free port is taken for the next manifest rather than the port the first
            // listener used.
            var port = FreePort();
            SettingsManager.UpdateUrl = "http://127.0.0.1:" + port + "/latest.json";
            using (Serve(port, Encoding.UTF8.GetBytes("{\"version\":\"2.1.8\"}")))
            {
                var r = UpdateService.CheckManual();
                Assert.True(r.ok);
                // A manifest at 2.1.8 is fetched successfully but does not count as newer.
                Assert.False(r.hasUpdate);
            }
            // Both listeners are gone, so nothing answers and the check must return ok false
            // instead of throwing.
            Assert.False(UpdateService.CheckManual().ok);
        }

        [Fact]
        public void DownloadPackage_KeepsMatchingFile_DeletesOnShaMismatch()
        {
            var body = Encoding.UTF8.GetBytes("package bytes");
            string sha;
            // The expected hash is uppercase hex, unlike the lowercase form in ClientApiTests, and
            // the download still accepts it.
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(body)).Replace("-", "");
            var dest = Path.Combine(BaseDir, "update-staging", "server-test.zip");
            using (Serve(SettingsManager.Port, body))
            {
                // The return value is the number of bytes written, 13 for "package bytes".
                Assert.Equal(body.Length, UpdateService.DownloadPackage(Url("/p.zip"), dest, sha, null));
                Assert.Equal(body, File.ReadAllBytes(dest));

                // A hash that differs must throw InvalidDataException and also delete the file the
                // previous call kept at the same path.
                Assert.Throws<InvalidDataException>(() => UpdateService.DownloadPackage(Url("/p.zip"), dest, new string('0', 64), null));
                Assert.False(File.Exists(dest));
            }
        }
    }
}
