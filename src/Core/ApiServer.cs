/*
 * Runs the HTTP endpoint that client machines call, on a background accept thread that hands each
 * request to the thread pool. Start and Stop swap a single listener under a lock and publish
 * Running, Stopped or Error through State, LastError and StateChanged. Requests are routed by
 * lowercased GET path to health, check-in or client download, and every reply is JSON except the
 * file stream. The same class appends timestamped lines to logs\boot.log and forwards them to
 * OnLog subscribers. Other services use it as their logger.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BootTask.Common;
using Newtonsoft.Json;

namespace BootTask.Server.Core
{
    /// <summary>客户机调用的 HTTP 接口（HttpListener），兼管运行日志 logs\boot.log。</summary>
    public static class ApiServer
    {
        /// <summary>
        /// Set only by a successful Start and cleared by Stop; both read and write it under _lock.
        /// </summary>
        private static HttpListener _listener;
        private static readonly object _lock = new object();
        /// <summary>
        /// Serializes appends to boot.log across request threads. It is kept apart from _lock so
        /// that logging does not contend with Start and Stop.
        /// </summary>
        private static readonly object _logLock = new object();

        public static string State { get; private set; } = ServiceState.Stopped;
        public static string LastError { get; private set; }
        public static bool IsAppShuttingDown { get; private set; }

        public static event Action StateChanged;
        public static event Action<string> OnLog;

        public static void BeginAppShutdown() { IsAppShuttingDown = true; }

        public static void Log(string category, string message) { Log("[" + category + "] " + message); }

        /// <summary>
        /// Each line gets a millisecond timestamp, is appended to boot.log as UTF-8 without a BOM,
        /// then goes to OnLog subscribers. Failures in either step are swallowed, so logging never
        /// throws to its caller.
        /// </summary>
        public static void Log(string message)
        {
            var line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + message;
            try
            {
                var dir = Path.Combine(AppContext.BaseDirectory, "logs");
                lock (_logLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "boot.log"), line + "\n", new UTF8Encoding(false));
                }
            }
            catch { }
            try { OnLog?.Invoke(line); } catch { }
        }

        /// <summary>
        /// Both fields are updated before StateChanged is raised, so handlers read a matching pair;
        /// handler exceptions are swallowed.
        /// </summary>
        private static void SetState(string state, string error)
        {
            State = state;
            LastError = error;
            try { StateChanged?.Invoke(); } catch { }
        }

        public static void Start()
        {
            lock (_lock)
            {
                if (_listener != null) return;
                var ip = SettingsManager.BindIP;
                // 0.0.0.0 表示监听所有地址
                var host = string.IsNullOrWhiteSpace(ip) || ip == "0.0.0.0" ? "+" : ip;
                var prefix = "http://" + host + ":" + SettingsManager.Port + "/";
                var listener = new HttpListener();
                try
                {
                    listener.Prefixes.Add(prefix);
                    listener.Start();
                }
                catch (Exception e)
                {
                    try { listener.Close(); } catch { }
                    var error = "监听 " + prefix + " 失败: " + e.Message;
                    Log("api", error);
                    SetState(ServiceState.Error, error);
                    return;
                }
                _listener = listener;
                // The loop receives the local listener rather than the field, so after a restart
                // each old loop watches only its own instance and ends when that instance is
                // closed.
                new Thread(() => Loop(listener)) { IsBackground = true, Name = "ApiServer" }.Start();
                Log("api", "已开始监听 " + prefix);
                SetState(ServiceState.Running, null);
            }
        }

        /// <summary>
        /// Closing the listener makes the blocked GetContext in Loop throw, which ends that accept
        /// loop.
        /// </summary>
        public static void Stop()
        {
            lock (_lock)
            {
                if (_listener == null) return;
                try { _listener.Close(); } catch { }
                _listener = null;
                Log("api", "已停止监听");
                SetState(ServiceState.Stopped, null);
            }
        }

        /// <summary>延迟后按已保存的设置重启监听。</summary>
        public static void RestartDeferred(int delayMs)
        {
            // Stop and Start run in a continuation after the delay, so the new prefix uses
            // whatever BindIP and Port hold at that moment; the caller is not blocked.
            Task.Delay(delayMs).ContinueWith(_ => { Stop(); Start(); });
        }

        /// <summary>延迟后在后台线程从备份恢复；失败写日志并弹托盘提示。</summary>
        public static void RestoreDeferred(string fileName, int delayMs)
        {
            // No caller observes this task, so restore errors are logged and shown as a tray
            // balloon instead of being left in a faulted task.
            Task.Delay(delayMs).ContinueWith(_ =>
            {
                try
                {
                    BackupManager.Restore(fileName);
                    Log("backup", "已从备份恢复: " + fileName);
                }
                catch (Exception e)
                {
                    Log("backup", "恢复失败: " + e.Message);
                    TrayService.ShowBalloon("恢复失败", e.Message);
                }
            });
        }

        /// <summary>
        /// Accepts until the listener stops or GetContext throws. Each request goes to the thread
        /// pool, so a long download does not hold up further accepts.
        /// </summary>
        private static void Loop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            try
            {
                // 只有 GET 接口
                var path = ctx.Request.HttpMethod == "GET" ? ctx.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant() : "";
                if (path == "/api/health")
                    WriteJson(ctx, 200, new { ok = true, version = AppInfo.AppVersion });
                else if (path == "/api/checkin")
                    Checkin(ctx);
                else if (path == "/api/client-update")
                    ClientUpdate(ctx);
                else
                    WriteJson(ctx, 404, new { ok = false, error = "not found" });
            }
            catch (Exception e)
            {
                Log("api", "请求处理失败: " + e.Message);
                // Abort drops the connection; its own failure is ignored so the pool thread never
                // sees an exception.
                try { ctx.Response.Abort(); } catch { }
            }
        }

        // 客户机签到，应答中带客户端更新信息（已是最新或服务端无客户端时为 null）
        private static void Checkin(HttpListenerContext ctx)
        {
            // A missing or blank name answers 400 before the database is touched. Otherwise the
            // machine is upserted with the caller's remote address. Update info is built from the
            // reported version and the authority the client used, so download links point at the
            // address the client reached.
            var name = (ctx.Request.QueryString["name"] ?? "").Trim();
            if (name.Length == 0) { WriteJson(ctx, 400, new { ok = false, error = "缺少机器名 name" }); return; }
            Db.CheckinMachine(name, ctx.Request.RemoteEndPoint.Address.ToString());
            var update = ClientVersionManager.BuildUpdateInfo(ctx.Request.QueryString["version"], "http://" + ctx.Request.Url.Authority);
            WriteJson(ctx, 200, new { ok = true, clientUpdate = update });
        }

        // 下载最新客户端，需带访问令牌
        private static void ClientUpdate(HttpListenerContext ctx)
        {
            // The query token is compared with the one from settings; a mismatch answers 403
            // before the client file is opened.
            if (ctx.Request.QueryString["token"] != SettingsManager.Token) { WriteJson(ctx, 403, new { ok = false, error = "令牌无效" }); return; }
            if (!ClientVersionManager.HasClient) { WriteJson(ctx, 404, new { ok = false, error = "服务端没有客户端程序" }); return; }
            // FileShare.Read lets several clients download at once. Content length is taken from
            // the file before the bytes are copied.
            using (var fs = new FileStream(ClientVersionManager.LatestExePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = fs.Length;
                using (var os = ctx.Response.OutputStream) fs.CopyTo(os);
            }
        }

        /// <summary>
        /// Serializes with Newtonsoft and encodes as UTF-8 without a BOM, with an exact
        /// Content-Length; disposing the output stream completes the response.
        /// </summary>
        private static void WriteJson(HttpListenerContext ctx, int status, object body)
        {
            var bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            using (var os = ctx.Response.OutputStream) os.Write(bytes, 0, bytes.Length);
        }
    }
}
