/*
 * Gives every server test a blank database and settings in the test output directory. The
 * constructor stops the API server and deletes the database and settings files. It reloads
 * defaults, binds to loopback on a free port and then creates the database, and Dispose stops the
 * server and the scheduler timer. Helpers run raw SQL on the same database file and send GET
 * requests. Because all tests share these static managers and files, the assembly attribute runs
 * them one at a time.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BootTask.Server.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BootServer.Tests
{
    /// <summary>每个测试从空白的数据库与设置开始（都在测试输出目录）。</summary>
    public abstract class TestBase : IDisposable
    {
        protected static readonly string BaseDir = AppContext.BaseDirectory;

        protected TestBase()
        {
            // The previous test's server is stopped before its files are removed.
            ApiServer.Stop();
            // The WAL and shared-memory files are deleted as well, so nothing from the old
            // database remains beside the new one.
            foreach (var f in new[] { "boot.db", "boot.db-wal", "boot.db-shm", "settings.json" })
                File.Delete(Path.Combine(BaseDir, f));
            // Loading with no file gives defaults, and BindIP and Port are set before Db.Init.
            SettingsManager.Load();
            SettingsManager.BindIP = "127.0.0.1";
            SettingsManager.Port = FreePort();
            Db.Init();
        }

        public void Dispose()
        {
            ApiServer.Stop();
            Scheduler.StopTimer();
        }

        protected static int FreePort()
        {
            // Port 0 lets the OS choose an unused port, which is read back before the listener is
            // closed so the server can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>直接执行 SQL（造计划等程序本身不写入的数据）。</summary>
        protected static object Sql(string sql)
        {
            // Each call opens its own connection, and ExecuteScalar returns the first column of
            // the first row, such as a long for COUNT(*).
            using (var c = new SQLiteConnection("Data Source=" + Db.DbPath))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c)) return cmd.ExecuteScalar();
            }
        }

        protected static string Url(string path)
        {
            return "http://127.0.0.1:" + SettingsManager.Port + path;
        }

        /// <summary>GET，返回状态码与正文。</summary>
        protected static (int status, string body) Get(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 10000;
            HttpWebResponse res;
            // Error status codes raise WebException, and its attached response is used so 400, 403
            // or 404 can be asserted; failures with no response, such as a timeout, are rethrown.
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
            using (res)
            using (var r = new StreamReader(res.GetResponseStream()))
                return ((int)res.StatusCode, r.ReadToEnd());
        }
    }
}
