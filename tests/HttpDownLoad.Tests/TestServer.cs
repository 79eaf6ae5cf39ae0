/*
 * Runs an HttpListener on a free loopback port and answers requests one at a time on a background
 * thread, queuing each in Requests before replying. Tests fill Files, FailOnce and Stall, and the
 * loop reads them per request; Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HttpDownLoad.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 for the tests: serves bytes from memory, answers
    /// "Range: bytes=N-" with 206 and the rest, 404 for unknown paths, and fails a path once with 500.
    /// A path in Stall gets its first 20000 bytes at once, then one byte every half second.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly HashSet<string> FailOnce = new HashSet<string>();
        public readonly HashSet<string> Stall = new HashSet<string>();
        /// <summary>"path range" of each request, in the order they came.</summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public string Root { get; }

        public TestServer()
        {
            // Port 0 makes the OS pick a free port; the probe stops so HttpListener can bind that
            // number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(Root + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, ending the thread.
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                string range = context.Request.Headers["Range"];
                Requests.Enqueue(path + " " + range);
                HttpListenerResponse response = context.Response;
                byte[] body = null;
                // Remove is true only once, so the next request is served; 500 and 404 leave body
                // null and send no body.
                if (FailOnce.Remove(path)) response.StatusCode = 500;
                else if (!Files.TryGetValue(path, out body)) response.StatusCode = 404;
                if (body != null)
                {
                    // Only bytes=N- is parsed: bytes=400- on 1000 bytes gives start 400,
                    // Content-Range bytes 400-999/1000 and length 600.
                    int start = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    if (range != null)
                    {
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", "bytes " + start + "-" + (body.Length - 1) + "/" + body.Length);
                    }
                    response.ContentLength64 = body.Length - start;
                    // A stalled path sends 20000 bytes, then a byte per half second; requests are
                    // served in turn, so later ones wait behind it.
                    int first = Stall.Contains(path) ? 20000 : body.Length - start;
                    response.OutputStream.Write(body, start, first);
                    try
                    {
                        for (int i = start + first; i < body.Length; i++)
                        {
                            Thread.Sleep(500);
                            response.OutputStream.Write(body, i, 1);
                        }
                    }
                    catch (Exception)
                    {
                        // the client went away
                        response.Abort();
                        // Aborting drops the connection short of the declared length, and the loop
                        // takes the next request.
                        continue;
                    }
                }
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
