/*
 * Loopback address and the two TCP ports the monitor's listeners bind to.
 */
namespace SqlServerProfiler.Host
{
    public class Common
    {
        public static readonly string SERVER_TCP_IP = "127.0.0.1";
        public static readonly int SERVER_INFO_TCP_PORT = 4502;
        public static readonly int SERVER_POLICY_TCP_PORT = 943;

    }
}
