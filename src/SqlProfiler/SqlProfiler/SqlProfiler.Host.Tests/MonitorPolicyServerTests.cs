using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

[assembly: AssemblyFixture(typeof(SqlServerProfiler.Host.Tests.RunningServer))]

namespace SqlServerProfiler.Host.Tests
{
    // One server a test process: its ports are fixed and Stop does not free them.
    public class RunningServer : IDisposable
    {
        private readonly MonitorPolicyServer _server = new MonitorPolicyServer();
        private readonly AnonymousPipeServerStream _pipe = new AnonymousPipeServerStream(PipeDirection.Out);
        public readonly StreamWriter Feed;

        public RunningServer()
        {
            Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, _pipe.ClientSafePipeHandle)));
            Feed = new StreamWriter(_pipe) { AutoFlush = true };
            new Thread(_server.Start) { IsBackground = true }.Start();
            Thread.Sleep(1000);
        }

        public static Socket Connect(int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
            socket.Connect(Common.SERVER_TCP_IP, port);
            return socket;
        }

        public static Socket Subscribe()
        {
            var socket = Connect(Common.SERVER_INFO_TCP_PORT);
            socket.Send(new byte[] { 1 });
            Thread.Sleep(500);
            return socket;
        }

        // Stop on the running server closes the subscribers' connections.
        public void Dispose()
        {
            using (var client = Subscribe())
            {
                _server.Stop();
                Assert.Equal(0, client.Receive(new byte[1]));
            }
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
            using (var other = RunningServer.Connect(Common.SERVER_POLICY_TCP_PORT))
            {
                other.ReceiveTimeout = 500;
                other.Send(Encoding.UTF8.GetBytes("<not-a-policy-request/>"));
                Assert.Throws<SocketException>(() => other.Receive(new byte[1]));
            }
            using (var client = RunningServer.Connect(Common.SERVER_POLICY_TCP_PORT))
            {
                client.Send(Encoding.UTF8.GetBytes("<policy-file-request/>"));
                var received = new List<byte>();
                var buff = new byte[1024];
                for (int n; (n = client.Receive(buff)) > 0; )
                    received.AddRange(buff.Take(n));
                Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Policy.xml")), received);
            }
        }

        [Fact]
        public void RelaysEachTraceEventToSubscribersAsGb2312Json()
        {
            var columns = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Custom.tdf"));
            var full = columns.Select(c => c == "TextData" ? "select N'中文跟踪'" : c + "值").ToArray();
            var events = new Dictionary<string, string[]>
            {
                { string.Join("\t", full), full },
                { "12", columns.Select(c => c == "EventClass" ? "12" : "").ToArray() }
            };
            using (var client = RunningServer.Subscribe())
            {
                foreach (var e in events)
                {
                    _running.Feed.WriteLine(e.Key);
                    var buff = new byte[4096];
                    var json = Encoding.GetEncoding("gb2312").GetString(buff, 0, client.Receive(buff));
                    Assert.Equal(columns.Zip(e.Value, (c, v) => new { c, v }).ToDictionary(x => x.c, x => x.v),
                        JsonConvert.DeserializeObject<Dictionary<string, string>>(json));
                }
            }
        }

        [Fact]
        public void StopBeforeStartAndStartAfterDisposeThrow()
        {
            var server = new MonitorPolicyServer();
            Assert.Throws<InvalidOperationException>(() => server.Stop());
            server.Dispose();
            Assert.Throws<ObjectDisposedException>(() => server.Start());
        }
    }
}
