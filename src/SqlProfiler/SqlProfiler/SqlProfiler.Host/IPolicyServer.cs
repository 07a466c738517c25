/*
 * Contract for a server that can be started, stopped and disposed.
 */
using System;

namespace SqlServerProfiler.Host
{
    public interface IPolicyServer : IDisposable
    {
        void Start();
        void Stop();
    }
}
