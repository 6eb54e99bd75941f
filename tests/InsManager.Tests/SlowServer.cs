/*
 * Local HTTP listener on a fixed port that serves files from DialogHarness.ServerDir. A background
 * thread accepts requests and hands each one to the thread pool, so a delayed answer does not hold
 * up the others. Answer counts GETs of the slow file and makes only the first wait. It waits on
 * the stop event rather than sleeping, so Dispose releases a pending request early.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace ZenroTro.InsManager.Tests
{
    // Serves the stand-in server's folder, but answers the first GET for one file only after a delay.
    internal sealed class SlowServer : IDisposable
    {
        public const string Url = "http://localhost:8081/";
        private readonly HttpListener listener = new HttpListener();
        private readonly ManualResetEventSlim stop = new ManualResetEventSlim();
        private readonly string slowFile;
        private readonly TimeSpan delay;
        private int requests;

        /// <summary>
        /// The counter rises only for GETs of slowFile, never for other files or HEAD requests.
        /// </summary>
        public int Requests => requests;

        public SlowServer(string slowFile, TimeSpan delay)
        {
            this.slowFile = slowFile;
            this.delay = delay;
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends this loop and
                    // the thread.
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            // "/Frames%20x/a.txt" becomes "Frames x/a.txt", which is relative so Path.Combine
            // keeps ServerDir in front.
            string rel = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/').Replace('\\', '/');
            string file = Path.Combine(DialogHarness.ServerDir, rel);
            try
            {
                // The && order means the counter increments only for a GET of slowFile, and only
                // the first such GET waits.
                if (rel == slowFile && context.Request.HttpMethod == "GET" && Interlocked.Increment(ref requests) == 1)
                    stop.Wait(delay);
                if (!File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                byte[] data = File.ReadAllBytes(file);
                context.Response.ContentLength64 = data.Length;
                // HEAD gets the length header but no body.
                if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(data, 0, data.Length);
            }
            catch (Exception) { }
            finally
            {
                // Runs after the 404 return too, so every request is answered.
                try { context.Response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            stop.Set();
            listener.Close();
        }
    }
}
