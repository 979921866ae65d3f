/*
 * Helpers for the back-end tests. Built finds the repository root by walking up from the test
 * binary to the folder that holds BackEnd.slnx, and maps the test output folder onto another
 * project's output folder. It also picks a loopback port, makes a fresh temp folder and polls a
 * condition. RunningProgram starts an executable with its standard streams redirected, gathers its
 * stdout and stderr lines into one buffer, and kills its process tree on dispose. LineClient
 * connects to a loopback port, retrying for up to 20 seconds, while a background thread splits
 * incoming UTF-8 text into non-blank lines that callers read as snapshots, either raw or parsed as
 * JSON objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests
{
    /// <summary>Paths of the built programs, found beside this test build (same configuration).</summary>
    public static class Built
    {
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "BackEnd.slnx"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        // tests/BackEnd.Tests/bin/<Configuration>/net10.0 -> <part>/bin/<Configuration>/net10.0
        public static string Output(string projectFolder)
        {
            // rel is relative to the test project folder, so joining it to another project folder
            // keeps the same bin, configuration and framework subpath.
            string rel = Path.GetRelativePath(Path.Combine(RepoRoot, "tests", "BackEnd.Tests"), AppContext.BaseDirectory);
            return Path.Combine(RepoRoot, projectFolder, rel);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the listener is stopped before returning, so
            // the caller binds that port afresh later.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call makes a distinct
            // folder under the temp path.
            string d = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Polls every 100 ms until the timeout, then checks once more so that a condition which
        /// turned true during the last sleep still counts; it returns false rather than throwing,
        /// and callers assert on the result.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }
    }

    /// <summary>A started program; its standard input stays open until disposed.</summary>
    public sealed class RunningProgram : IDisposable
    {
        public readonly Process Process;
        private readonly StringBuilder output = new StringBuilder();

        public RunningProgram(string exe, string workingDirectory, params string[] args)
        {
            var psi = new ProcessStartInfo(exe)
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // ArgumentList passes each argument as its own item, so a folder path with spaces
            // stays a single argument.
            foreach (var a in args) psi.ArgumentList.Add(a);
            Process = Process.Start(psi);
            // Both handlers run on pool threads and append to the same builder under its lock, so
            // stdout and stderr lines interleave in arrival order; a null Data marks the end of
            // that stream and is skipped.
            Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            // Asynchronous reading starts only after both handlers are attached, so early lines
            // are not read before anyone is listening.
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can poll it while the handlers keep
        /// appending.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree; every exception is swallowed, for example
            // when the process exits between the check and the kill, so Dispose does not throw.
            try { if (!Process.HasExited) Process.Kill(true); Process.WaitForExit(5000); } catch { }
        }
    }

    /// <summary>A line-based TCP peer ("\r\n" framing, as the in-arena server uses).</summary>
    public sealed class LineClient : IDisposable
    {
        public readonly TcpClient Tcp = new TcpClient();
        private readonly List<string> lines = new List<string>();
        private readonly string delimiter;
        public bool Closed { get; private set; }

        public LineClient(int port, string delimiter = "\r\n")
        {
            this.delimiter = delimiter;
            // Connection attempts are retried every 200 ms; once the deadline passes the exception
            // filter is false and the SocketException leaves the constructor.
            var deadline = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try { Tcp.Connect(IPAddress.Loopback, port); break; }
                catch (SocketException) when (DateTime.Now < deadline) { Thread.Sleep(200); }
            }
            // A background thread, so a client that is never disposed does not keep the test
            // process alive.
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        private void ReadLoop()
        {
            var buffer = new byte[65536];
            var pending = new StringBuilder();
            try
            {
                var stream = Tcp.GetStream();
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.Append(Encoding.UTF8.GetString(buffer, 0, n));
                    string text = pending.ToString();
                    int i;
                    // Splits on either CR or LF, so "\r\n" leaves an empty piece between them that
                    // the blank check drops; for example "a\r\nb" adds "a" and keeps "b" pending
                    // until more text arrives.
                    while ((i = text.IndexOfAny(new[] { '\r', '\n' })) >= 0)
                    {
                        string line = text.Substring(0, i);
                        text = text.Substring(i + 1);
                        // Whitespace-only lines are dropped, so they never appear in Lines or
                        // Messages.
                        if (line.Trim().Length > 0) lock (lines) lines.Add(line);
                    }
                    pending.Clear().Append(text);
                }
            }
            catch (Exception) { }
            // Reached both when the peer closes the stream (Read returns 0) and when a read fails,
            // for example after Dispose closes the socket.
            Closed = true;
        }

        public void Send(string line)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + delimiter);
            Tcp.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// The object is serialized to a single JSON line, then sent with the delimiter.
        /// </summary>
        public void Send(object message) => Send(JsonConvert.SerializeObject(message));

        /// <summary>
        /// A copy taken under the lock, so the reader thread can keep adding while callers
        /// enumerate.
        /// </summary>
        public List<string> Lines { get { lock (lines) return new List<string>(lines); } }

        public List<JObject> Messages
        {
            get
            {
                var list = new List<JObject>();
                // Lines that do not parse as JSON objects are skipped without error.
                foreach (var l in Lines) { try { list.Add(JObject.Parse(l)); } catch (JsonException) { } }
                return list;
            }
        }

        /// <summary>Messages whose "type" is the one written for the given message object.</summary>
        public List<JObject> OfType(object sample) => Messages.FindAll(m => (string)m["type"] == TypeOf(sample));

        /// <summary>
        /// The sample is serialized and its "type" property read back, so the comparison uses
        /// whatever name the serializer writes, or null when there is no "type".
        /// </summary>
        public static string TypeOf(object sample) => (string)JObject.Parse(JsonConvert.SerializeObject(sample))["type"];

        /// <summary>
        /// After this call, readers see only the lines that arrive later.
        /// </summary>
        public void Clear() { lock (lines) lines.Clear(); }

        /// <summary>
        /// Closing the socket makes the reader thread's Read return or fail, so the loop ends and
        /// Closed becomes true.
        /// </summary>
        public void Dispose() { try { Tcp.Close(); } catch { } }
    }
}
