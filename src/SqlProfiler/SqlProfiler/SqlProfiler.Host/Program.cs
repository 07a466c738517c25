/*
 * Starts the monitor and runs it until Enter is pressed, then disposes it, which stops it.
 */
using System;

namespace SqlServerProfiler.Host
{
    class Program
    {
        static void Main(string[] args)
        {
            using (IPolicyServer server = new MonitorPolicyServer())
            {           
                Console.WriteLine("================Sql Server Profiler服务开启======================");
                server.Start();
                Console.ReadLine();
            }
        }
    }
}
