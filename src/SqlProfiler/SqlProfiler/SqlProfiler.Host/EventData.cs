/*
 * Holds one SQL Server trace event as plain strings, one property per trace column.
 * MonitorPolicyServer fills an instance from each trace row, mapping a missing column to an empty
 * string, then serializes it to JSON for the connected clients. The property names become the JSON
 * field names, so renaming a property changes what clients receive.
 */
using System;

namespace SqlServerProfiler.Host
{
    /// <summary>
    /// The attribute allows binary serialization; the JSON output is built from the public
    /// properties.
    /// </summary>
    [Serializable]
    public class EventData
    {
        private string _eventClass;

        public string EventClass
        {
            get {return _eventClass;}
            set {_eventClass = value;}
        }

        private string _textData;

        public string TextData
        {
            get {return _textData;}
            set {_textData = value;}
        }

        private string _applicationName;

        public string ApplicationName
        {
            get {return _applicationName;}
            set {_applicationName = value;}
        }

        private string _ntUserName;

        public string NTUserName
        {
            get {return _ntUserName;}
            set {_ntUserName = value;}
        }

        private string _loginName;

        public string LoginName
        {
            get {return _loginName;}
            set {_loginName = value;}
        }

        /// <summary>
        /// CPU, Reads, Writes and Duration are stored as text from the column's ToString, not as
        /// numbers, so clients get them as JSON strings.
        /// </summary>
        private string _cpu;

        public string CPU
        {
            get {return _cpu;}
            set {_cpu = value;}
        }

        private string _reads;

        public string Reads
        {
            get {return _reads;}
            set {_reads = value;}
        }

        private string _writes;

        public string Writes
        {
            get {return _writes;}
            set {_writes = value;}
        }

        private string _duration;

        public string Duration
        {
            get {return _duration;}
            set {_duration = value;}
        }

        private string _clientProcessID;

        public string ClientProcessID
        {
            get {return _clientProcessID;}
            set {_clientProcessID = value;}
        }

        /// <summary>
        /// Stored as text, like every other column here.
        /// </summary>
        private string _spid;

        public string SPID
        {
            get { return _spid; }
            set { _spid = value; }
        }


        /// <summary>
        /// StartTime and EndTime hold the column value's ToString text, so their format follows the
        /// host's current culture.
        /// </summary>
        private string _startTime;

        public string StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        private string _endTime;

        public string EndTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }

    }
}
