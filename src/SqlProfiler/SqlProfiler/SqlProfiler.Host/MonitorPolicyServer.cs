/*
 * Runs a local monitor that streams SQL Server trace events to TCP clients on four threads. One
 * listener answers a fixed policy request with the bytes of Policy.xml. Another accepts info
 * clients and adds them to a shared list. A trace thread reads events through the Custom.tdf
 * template, turns each into JSON and enqueues it, and a broadcaster dequeues each message and
 * sends it to every connected client. The queue and the client list are touched only under the
 * static _lock; Start must come before Stop, and Dispose calls Stop when the server is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;


using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;
using Newtonsoft.Json;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Trace;




namespace SqlServerProfiler.Host
{
   public class MonitorPolicyServer : IPolicyServer
    {
        /// <summary>
        /// Guards Start and Stop and is also the broadcaster's loop condition, so clearing it lets
        /// that thread exit at its next check.
        /// </summary>
        private bool _started;
        private bool _disposed;
        /// <summary>
        /// Holds the most recently accepted info connection; only InfoRequest writes it.
        /// </summary>
        private Socket _clientSocket = null;
        private List<Socket> _clientList = new List<Socket>();
        private Thread _policyThread = null;
        private Thread _infoThread = null;
        private Thread _traceServerThread = null;

        /// <summary>
        /// JSON messages waiting for broadcast; the trace thread enqueues and the broadcaster
        /// dequeues, both under _lock.
        /// </summary>
        private Queue<string> _queues = new Queue<string>();
        private static readonly string POLICY_REQUEST_STRING = "<policy-file-request/>";
        /// <summary>
        /// Both paths are resolved against the startup folder; the policy file is read again on
        /// every request, and the template is read once when the trace reader starts.
        /// </summary>
        private static readonly string POLICY_FILE = Path.Combine(Application.StartupPath, "Policy.xml");
        private static readonly string TDF_FILE = Path.Combine(Application.StartupPath, "Custom.tdf");


        /// <summary>
        /// Static, so every instance shares one lock.
        /// </summary>
        private static readonly object _lock = new object();

        public void Start()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
            if (_started)
                throw new InvalidOperationException("MonitorPolicyServer早已经启动！");

            Console.WriteLine("MonitorPolicyServer开始启动");

            // Set before any thread starts, so the broadcaster's while loop sees true on its first
            // check.
            _started = true;
            try
            {
                _policyThread = CreateThread(PolicyRequest);
                _infoThread = CreateThread(InfoRequest);
                _traceServerThread = CreateThread(TraceServerRequest);

                // The broadcaster's Thread object is not kept, so Stop cannot abort it; it ends on
                // its own once _started is false.
                CreateThread(() =>
                {
                    while (_started)
                    {
                        lock (_lock)
                        {
                            // Monitor.Wait releases the lock while waiting, so other threads can
                            // enqueue or add clients; the loop rechecks at least every 200 ms.
                            if (_queues.Count == 0) { Monitor.Wait(_lock, 200); continue; }

                            var msg = _queues.Dequeue();
                            Console.WriteLine(msg);
                            // Each message is encoded as gb2312 before sending, so clients must
                            // decode with the same code page.
                            var sendStr = Encoding.GetEncoding("gb2312").GetBytes(msg);
                            // Sockets whose Connected flag is already false are pruned before the
                            // send loop, so the list does not keep growing with dead clients.
                            _clientList.RemoveAll(o => !o.Connected);
                            foreach (var socket in _clientList)
                            {
                                if (socket.Connected)
                                {
                                    try
                                    {
                                        socket.Send(sendStr);
                                    }
                                    catch (SocketException ex)
                                    {
                                        // A reset connection is skipped without logging; other
                                        // errors are logged, and in both cases sending goes on to
                                        // the remaining clients.
                                        if (ex.SocketErrorCode == SocketError.ConnectionReset)
                                        {
                                            continue;
                                        }
                                        Console.WriteLine(ex.ErrorCode + "：" + ex.ToString());
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine(ex.ToString());
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // If any thread fails to start, the threads already running are stopped and the
                // exception is rethrown to the caller.
                Trace.TraceError(ex.ToString());
                Stop();
                throw;
            }
        }

        public void Stop()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
            if (!_started)
                throw new InvalidOperationException("Not started yet!");
            Console.WriteLine("MonitorPolicyServer: Stopping!");
            // Cleared first so the broadcaster stops on its own while the other threads are
            // aborted.
            _started = false;

            if (_policyThread != null)
            {
                // Abort raises ThreadAbortException in the blocked thread, so its using and
                // finally blocks still close the listener socket or the trace reader.
                _policyThread.Abort();
            }
            if (_infoThread != null)
            {
                _infoThread.Abort();
            }
            if (_traceServerThread != null)
            {
                _traceServerThread.Abort();
            }
            // Clients are closed under the lock so the broadcaster is never halfway through a send
            // when the list is cleared.
            lock (_lock)
            {
                foreach (var socket in _clientList)
                {
                    if (socket.Connected)
                    {
                        socket.Close();
                    }
                }

                _clientList.Clear();
            }


        }

        /// <summary>
        /// Sizes the buffer from the file length and sends the whole file in one call; for example,
        /// a 300-byte Policy.xml becomes a 300-byte buffer and a single Send of 300 bytes.
        /// </summary>
        private void SendPolicy(Socket socket)
        {
            FileStream fs = new FileStream(POLICY_FILE, FileMode.Open);
            int fileLength = (int)fs.Length;
            byte[] buff = new byte[fileLength];
            fs.Read(buff, 0, fileLength);
            fs.Close();

            socket.Send(buff, fileLength, SocketFlags.None);
        }

        private Thread CreateThread(System.Action method)
        {
            // The thread is started before it is returned; it is a foreground thread, because
            // IsBackground is left at its default.
            var thread = new Thread(method.Invoke);
            thread.Start();
            return thread;
        }

        private void PolicyRequest()
        {
            using (Socket tcp_policy_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Binds to loopback only, so only processes on this machine can request the
                // policy.
                tcp_policy_socket.Bind(new IPEndPoint(IPAddress.Parse(Common.SERVER_TCP_IP), Common.SERVER_POLICY_TCP_PORT));
                tcp_policy_socket.Listen(10);
                while (true)
                {
                    // Blocking is never changed in this class, so this check always passes and
                    // Accept blocks until a client connects.
                    if (tcp_policy_socket.Blocking)
                    {
                        Socket connClient = tcp_policy_socket.Accept();
                        try
                        {
                            // The buffer holds exactly the 22 bytes of the request string, so the
                            // comparison below is an exact match on at most that many received
                            // bytes.
                            byte[] buff = new byte[POLICY_REQUEST_STRING.Length];
                            connClient.Receive(buff);
                            string text = Encoding.UTF8.GetString(buff, 0, buff.Length);
                            if (text == POLICY_REQUEST_STRING)
                            {
                                SendPolicy(connClient);
                                // The connection is closed only after the policy has been sent.
                                connClient.Close();
                            }
                            else
                            {
                                Console.WriteLine("not a sure request string!");
                            }
                        }
                        catch (SocketException ex)
                        {
                            Console.WriteLine(ex.ErrorCode + "：" + ex.ToString());
                        }
                    }


                }
            }
        }

        private void InfoRequest()
        {


            using (Socket tcp_info_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Info clients connect on loopback port 4502; after they register, they only
                // receive broadcasts.
                tcp_info_socket.Bind(new IPEndPoint(IPAddress.Parse(Common.SERVER_TCP_IP), Common.SERVER_INFO_TCP_PORT));
                tcp_info_socket.Listen(10);
                while (true)
                {

                    // Each loop accepts one client and then blocks in Receive, so a client must
                    // send at least one message before it is registered and before the next client
                    // can be accepted.
                    _clientSocket = tcp_info_socket.Accept();
                    byte[] buff = new byte[1024];
                    try
                    {
                        // The content of the first message, up to 1024 bytes, is read and ignored.
                        _clientSocket.Receive(buff);
                    }
                    catch (SocketException ex)
                    {
                        Console.WriteLine(ex.ErrorCode + "：" + ex.ToString());
                    }
                    // The socket is added even when Receive threw, because the add sits outside
                    // the try block.
                    lock (_lock)
                    {
                        _clientList.Add(_clientSocket);
                    }

                }
            }

        }

        private void TraceServerRequest()
        {
            SqlConnectionInfo conn = new SqlConnectionInfo();
            conn.ServerName = "sqlserver.example\\instance";
            conn.UserName = "sa";
            conn.Password = "<password>";
            // SQL Server authentication is used instead of Windows authentication.
            conn.UseIntegratedSecurity = false;


            TraceServer server = new TraceServer();
            // Starts a trace on the server with the column and event set defined in Custom.tdf,
            // exposed as a reader of rows.
            server.InitializeAsReader(conn, TDF_FILE);
            Console.WriteLine("TraceServer开始启动！");

            try
            {
                // Read blocks until the next event arrives and returns false when the trace ends,
                // which ends the loop.
                while (server.Read())
                {

                    #region 获取记录字段
                    // EventClass is read without a null check; every other column maps a null
                    // value to an empty string.
                    EventData eventData = new EventData()
                    {

                        EventClass = server["EventClass"].ToString(),
                        TextData = server["TextData"] != null ? server["TextData"].ToString() : "",
                        ApplicationName = server["ApplicationName"] != null ? server["ApplicationName"].ToString() : "",
                        NTUserName = server["NTUserName"] != null ? server["NTUserName"].ToString() : "",
                        LoginName = server["LoginName"] != null ? server["LoginName"].ToString() : "",
                        CPU = server["CPU"] != null ? server["CPU"].ToString() : "",
                        Reads = server["Reads"] != null ? server["Reads"].ToString() : "",
                        Writes = server["Writes"] != null ? server["Writes"].ToString() : "",
                        Duration = server["Duration"] != null ? server["Duration"].ToString() : "",
                        ClientProcessID = server["ClientProcessID"] != null ? server["ClientProcessID"].ToString() : "",
                        SPID = server["SPID"] != null ? server["SPID"].ToString() : "",
                        StartTime = server["StartTime"] != null ? server["StartTime"].ToString() : "",
                        EndTime = server["EndTime"] != null ? server["EndTime"].ToString() : ""
                    };
                    #endregion

                    var outputStr = JsonConvert.SerializeObject(eventData);
                    // Empty output is skipped so it never reaches the queue.
                    if (string.IsNullOrEmpty(outputStr))
                    {
                        continue;
                    }

                    lock (_lock)
                    {
                        // The broadcaster picks up the message within roughly 200 ms of its wait
                        // timeout.
                        _queues.Enqueue(outputStr);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error while reading ends the trace loop; it is logged, and this thread
                // exits.
                Trace.TraceError(ex.ToString());
            }
            finally
            {
                // The trace is closed on normal end, on error and on abort.
                server.Close();
            }

        }


        public void Dispose()
        {
            // Follows the standard dispose pattern; there is no finalizer, so suppressing
            // finalization has no further effect.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose does nothing, and Stop is called only while the server is running,
            // so Dispose after Stop does not throw.
            if (disposing && !_disposed)
            {
                if (_started)
                    Stop();
                _disposed = true;
            }
        }
    }
}
