// Stand-in for the remote stream engine that the plug-in publishes a fixture to, used because the
// real service is not available here. It speaks the line protocol of the live-stream client
// stand-in (stubs/VendorLibraries/LiveStream/LiveStreamClient.cs): one JSON object per line.
//   <- {"op":"hello","fixtureId":"..","connectionType":"publish","applicationName":".."}
//   -> {"op":"auth","ok":true}  then  {"op":"resend","messageId":<next expected id>}
//   <- {"op":"message","messageId":N,"type":"..","body":{..}}
//   -> {"op":"ack","messageId":N}            N taken in order (recorded), or already held (not recorded again)
//   -> {"op":"resend","messageId":E}         N > E, the id expected next (a gap)
//   <- {"op":"heartbeat"}                    ignored
// Each message taken is appended as one JSON line to <records folder>/<fixtureId>.jsonl; the next
// expected id of a fixture is 1 + the highest recorded id (1 for a new fixture).
// A connection whose first line is the request line "POST /check HTTP/1.1" gets the health check
// reply instead (HTTP 200 with {"healthcheck":[{"php":..},{"cache":..}]}, "pass" or "fail"); one
// whose first line starts with "POST /check" but holds more gets HTTP 400, as a web server answers.
// Usage: StreamEngine <port> <records folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal static class Program
{
    private static string RecordsFolder;
    private static readonly Dictionary<string, Fixture> Fixtures = new Dictionary<string, Fixture>();
    private static readonly Regex ValidFixtureId = new Regex("^[A-Za-z0-9_-][A-Za-z0-9_.-]{0,127}$");
    private static readonly JsonSerializerSettings RawDates = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

    private class Fixture
    {
        public string File;
        public int LastId;
    }

    private static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("Usage: StreamEngine <port> <records folder>");
            return 1;
        }
        RecordsFolder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(RecordsFolder);

        TcpListener listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        Log("listening on port " + port + ", records in " + RecordsFolder);
        while (true)
        {
            TcpClient tcp = listener.AcceptTcpClient();
            new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
        }
    }

    private static void Serve(TcpClient tcp)
    {
        string peer = tcp.Client.RemoteEndPoint.ToString();
        try
        {
            using (tcp)
            {
                tcp.NoDelay = true;
                NetworkStream stream = tcp.GetStream();
                StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };

                tcp.ReceiveTimeout = 10000;
                string first = reader.ReadLine();
                if (first == null)
                    return;
                if (first.StartsWith("POST /check", StringComparison.Ordinal))
                {
                    if (first == "POST /check HTTP/1.1")
                        HealthCheck(stream, peer);
                    else
                        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    return;
                }
                tcp.ReceiveTimeout = 0;
                Publish(JObject.Parse(first), reader, writer, peer);
            }
        }
        catch (Exception ex)
        {
            Log(peer + " closed: " + ex.Message);
        }
    }

    private static void HealthCheck(NetworkStream stream, string peer)
    {
        // php: this request was handled; cache: the records folder accepts writes.
        string cache = "pass";
        try
        {
            string probe = Path.Combine(RecordsFolder, ".healthcheck");
            File.WriteAllText(probe, DateTime.UtcNow.ToString("o"));
            File.Delete(probe);
        }
        catch (Exception)
        {
            cache = "fail";
        }
        string body = new JObject
        {
            ["healthcheck"] = new JArray(new JObject { ["php"] = "pass" }, new JObject { ["cache"] = cache })
        }.ToString(Formatting.None);
        byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + body.Length +
            "\r\nConnection: close\r\n\r\n" + body);
        stream.Write(reply, 0, reply.Length);
        Log(peer + " health check: cache " + cache);
    }

    private static void Publish(JObject hello, StreamReader reader, StreamWriter writer, string peer)
    {
        string fixtureId = (string)hello["fixtureId"];
        string connectionType = (string)hello["connectionType"];
        string applicationName = (string)hello["applicationName"];
        string refusal = null;
        if ((string)hello["op"] != "hello")
            refusal = "expected hello";
        else if (connectionType != "publish")
            refusal = "unsupported connection type";
        else if (fixtureId == null || !ValidFixtureId.IsMatch(fixtureId))
            refusal = "invalid fixture id";
        else if (string.IsNullOrEmpty(applicationName))
            refusal = "missing application name";
        if (refusal != null)
        {
            Send(writer, new JObject { ["op"] = "auth", ["ok"] = false, ["error"] = refusal });
            Log(peer + " refused: " + refusal);
            return;
        }

        Fixture fixture = GetFixture(fixtureId);
        int expected;
        lock (fixture)
            expected = fixture.LastId + 1;
        Send(writer, new JObject { ["op"] = "auth", ["ok"] = true });
        Send(writer, new JObject { ["op"] = "resend", ["messageId"] = expected });
        Log(peer + " publishing fixture " + fixtureId + " as " + applicationName + ", expecting " + expected);

        string line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.Length == 0)
                continue;
            JObject message = JsonConvert.DeserializeObject<JObject>(line, RawDates);
            if ((string)message["op"] != "message")
                continue;
            int id = (int)message["messageId"];
            lock (fixture)
            {
                if (id <= fixture.LastId)
                {
                    Send(writer, new JObject { ["op"] = "ack", ["messageId"] = id });
                    Log(fixtureId + " #" + id + " already held, acknowledged");
                }
                else if (id == fixture.LastId + 1)
                {
                    JObject record = new JObject
                    {
                        ["messageId"] = id,
                        ["type"] = message["type"],
                        ["receivedUtc"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                        ["applicationName"] = applicationName,
                        ["body"] = message["body"]
                    };
                    File.AppendAllText(fixture.File, record.ToString(Formatting.None) + "\n");
                    fixture.LastId = id;
                    Send(writer, new JObject { ["op"] = "ack", ["messageId"] = id });
                    Log(fixtureId + " #" + id + " " + (string)message["type"] + " recorded");
                }
                else
                {
                    Send(writer, new JObject { ["op"] = "resend", ["messageId"] = fixture.LastId + 1 });
                    Log(fixtureId + " #" + id + " out of order, asked for #" + (fixture.LastId + 1));
                }
            }
        }
        Log(peer + " disconnected from fixture " + fixtureId);
    }

    private static Fixture GetFixture(string fixtureId)
    {
        lock (Fixtures)
        {
            if (Fixtures.TryGetValue(fixtureId, out Fixture fixture))
                return fixture;
            fixture = new Fixture { File = Path.Combine(RecordsFolder, fixtureId + ".jsonl") };
            if (File.Exists(fixture.File))
            {
                foreach (string line in File.ReadLines(fixture.File))
                {
                    try
                    {
                        fixture.LastId = Math.Max(fixture.LastId, (int)JsonConvert.DeserializeObject<JObject>(line, RawDates)["messageId"]);
                    }
                    catch (Exception)
                    {
                        // A line cut short by a crash is skipped.
                    }
                }
            }
            Fixtures[fixtureId] = fixture;
            return fixture;
        }
    }

    private static void Send(StreamWriter writer, JObject message)
    {
        lock (writer)
            writer.WriteLine(message.ToString(Formatting.None));
    }

    private static void Log(string text)
    {
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
    }
}
