// Stand-in for SQL Server's trace: SMO's SqlConnectionInfo and TraceServer (ConnectionInfoExtended).
// The real TraceServer ships only with SQL Server's own tools and needs a running SQL Server, neither of
// which can be had here. This one contacts no server: it reads the template's column names, one a line,
// and follows the file trace-events.txt in the current folder as a live trace: each line appended to it
// is one event, values tab-separated in the template's order.
using System;
using System.IO;
using System.Threading;

namespace Microsoft.SqlServer.Management.Common
{
    public class SqlConnectionInfo
    {
        public string ServerName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseIntegratedSecurity { get; set; }
    }
}

namespace Microsoft.SqlServer.Management.Trace
{
    using Microsoft.SqlServer.Management.Common;

    public class TraceServer
    {
        private string[] _columns;
        private string[] _values;
        private StreamReader _events;
        private bool _closed;

        /// <summary>
        /// This stub ignores connectionInfo and contacts no server, unlike the real TraceServer,
        /// which connects to the server it names.
        /// </summary>
        public void InitializeAsReader(SqlConnectionInfo connectionInfo, string templateFile)
        {
            _columns = File.ReadAllLines(templateFile);
            _events = new StreamReader(new FileStream("trace-events.txt", FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite));
            _events.BaseStream.Seek(0, SeekOrigin.End);
        }

        public bool Read()
        {
            while (!_closed)
            {
                string line = _events.ReadLine();
                if (line == null)
                    Thread.Sleep(100);
                else if (!string.IsNullOrWhiteSpace(line))
                {
                    _values = line.Split('\t');
                    return true;
                }
            }
            return false;
        }

        public string this[string column]
        {
            get
            {
                int index = Array.IndexOf(_columns, column);
                if (index < 0 || index >= _values.Length || _values[index].Length == 0)
                    return null;
                return _values[index];
            }
        }

        public void Close()
        {
            _closed = true;
            _events.Dispose();
        }
    }
}
