/*
 * xUnit tests that run the built host program once for the whole assembly and check it from
 * outside, over its TCP ports. The RunningServer fixture first starts and stops a
 * MonitorPolicyServer in-process. It then launches the program in a new empty folder and opens
 * that folder's trace-events.txt for appending. Tests write event lines to Feed and read the
 * relayed JSON or the policy reply from sockets. Dispose presses Enter and requires the program to
 * close its subscribers and exit with code 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

[assembly: AssemblyFixture(typeof(SqlServerProfiler.Host.Tests.RunningServer))]

namespace SqlServerProfiler.Host.Tests
{
    // The program as a user starts it, in a folder of its own where the stand-in follows trace-events.txt.
    public class RunningServer : IDisposable
    {
        private readonly Process _program;
        /// <summary>
        /// Appending a line here is how a test injects one trace event into the running program.
        /// </summary>
        public readonly StreamWriter Feed;

        public RunningServer()
        {
            // Start returns; an event that fails to read ends the trace, not the process; Stop frees the fixed ports
            // for the program started below.
            var server = new MonitorPolicyServer();
            // Start must return within five seconds rather than block the caller.
            Assert.True(Task.Run(server.Start).Wait(5000));
            Thread.Sleep(1000);
            // The one-second wait before this gives the reader time to open the file and seek to
            // its end, so this line counts as a new event.
            File.AppendAllText("trace-events.txt", "\tselect 'no EventClass'\n");
            Thread.Sleep(500);
            // Stop has to come before the launch below, since both bind the same fixed ports.
            server.Stop();

            // A fresh random folder gives the program its own trace-events.txt, untouched by the
            // line written above.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            _program = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlProfiler.Host.exe"))
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            while (!_program.StandardOutput.ReadLine().StartsWith("TraceServer")) { }
            // The rest of stdout is drained in the background, so the program is never held up
            // writing to a full pipe.
            _program.StandardOutput.ReadToEndAsync();
            // FileShare.ReadWrite lets the program keep its reader open on the same file, and
            // AutoFlush makes each WriteLine visible to it at once.
            Feed = new StreamWriter(new FileStream(Path.Combine(folder, "trace-events.txt"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }

        public static Socket Connect(int port)
        {
            // A reply that never comes raises SocketException after five seconds instead of
            // hanging the test.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
            socket.Connect(Common.SERVER_TCP_IP, port);
            return socket;
        }

        public static void Reset(int port)
        {
            using (var socket = Connect(port))
            {
                // Lingering with a zero timeout makes closing send a reset, so the server sees an
                // abrupt disconnect before the test uses that port.
                socket.LingerState = new LingerOption(true, 0);
            }
        }

        public static Socket Subscribe()
        {
            var socket = Connect(Common.SERVER_INFO_TCP_PORT);
            // The 500 ms pause lets the server register the subscriber before any event is
            // written.
            socket.Send(new byte[] { 1 });
            Thread.Sleep(500);
            return socket;
        }

        // Enter stops the program: it closes the subscribers' connections and the process ends.
        public void Dispose()
        {
            using (var client = Subscribe())
            {
                _program.StandardInput.WriteLine();
                // Receive returns 0 only when the peer closes the connection gracefully.
                Assert.Equal(0, client.Receive(new byte[1]));
            }
            var exited = _program.WaitForExit(5000);
            if (!exited)
                _program.Kill();
            Assert.True(exited);
            Assert.Equal(0, _program.ExitCode);
            Feed.Dispose();
        }
    }

    public class MonitorPolicyServerTests
    {
        private readonly RunningServer _running;

        public MonitorPolicyServerTests(RunningServer running)
        {
            _running = running;
        }

        [Fact]
        public void AnswersOnlyThePolicyRequestWithPolicyFile()
        {
            RunningServer.Reset(Common.SERVER_POLICY_TCP_PORT);
            using (var other = RunningServer.Connect(Common.SERVER_POLICY_TCP_PORT))
            {
                // No reply is expected, so Receive should time out after 500 ms with
                // SocketException.
                other.ReceiveTimeout = 500;
                other.Send(Encoding.UTF8.GetBytes("<not-a-policy-request/>"));
                Assert.Throws<SocketException>(() => other.Receive(new byte[1]));
            }
            using (var client = RunningServer.Connect(Common.SERVER_POLICY_TCP_PORT))
            {
                client.Send(Encoding.UTF8.GetBytes("<policy-file-request/>"));
                var received = new List<byte>();
                var buff = new byte[1024];
                // The loop reads until the server closes the connection, so the whole policy file
                // must be followed by a close.
                for (int n; (n = client.Receive(buff)) > 0; )
                    received.AddRange(buff.Take(n));
                Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Policy.xml")), received);
            }
        }

        [Fact]
        public void RelaysEachTraceEventToSubscribersAsGb2312Json()
        {
            var columns = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Custom.tdf"));
            // Every column gets a non-empty value, and TextData carries non-ASCII text to exercise
            // the gb2312 encoding.
            var full = columns.Select(c => c == "TextData" ? "select N'中文跟踪'" : c + "值").ToArray();
            var events = new Dictionary<string, string[]>
            {
                { string.Join("\t", full), full },
                { "12", columns.Select(c => c == "EventClass" ? "12" : "").ToArray() }
            };
            RunningServer.Reset(Common.SERVER_INFO_TCP_PORT);
            using (var client = RunningServer.Subscribe())
            {
                var buff = new byte[4096];
                var json = "";
                foreach (var e in events)
                {
                    _running.Feed.WriteLine(e.Key);
                    // This reads one event per Receive, so each event's JSON must arrive in a
                    // single read of at most 4096 bytes.
                    json = Encoding.GetEncoding("gb2312").GetString(buff, 0, client.Receive(buff));
                    Assert.Equal(columns.Zip(e.Value, (c, v) => new { c, v }).ToDictionary(x => x.c, x => x.v),
                        JsonConvert.DeserializeObject<Dictionary<string, string>>(json));
                }

                // A burst is sent as it comes, not one event a turn of the main loop.
                var watch = Stopwatch.StartNew();
                _running.Feed.Write(string.Concat(Enumerable.Repeat("12\n", 20)));
                var received = "";
                // json still holds the short event's reply, so the loop runs until twenty copies'
                // worth of text has arrived.
                while (received.Length < 20 * json.Length)
                    received += Encoding.ASCII.GetString(buff, 0, client.Receive(buff));
                Assert.Equal(string.Concat(Enumerable.Repeat(json, 20)), received);
                Assert.True(watch.ElapsedMilliseconds < 2000);
            }
        }

        [Fact]
        public void StopBeforeStartAndStartAfterDisposeThrow()
        {
            var server = new MonitorPolicyServer();
            // Stop before Start throws InvalidOperationException, and Start after Dispose throws
            // ObjectDisposedException.
            Assert.Throws<InvalidOperationException>(() => server.Stop());
            server.Dispose();
            Assert.Throws<ObjectDisposedException>(() => server.Start());
        }
    }
}
