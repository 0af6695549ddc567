// Stand-in for the telescope connection (namespace Valvinex.ScopeConnect), not a real mount
// driver: a plain simulated Autostar mount that connects on any port, answers its product and
// firmware version, and reports every guide pulse it receives on standard output.
using System;

namespace Valvinex.ScopeConnect
{
    /// <summary>
    /// Which kind of program is connecting
    /// </summary>
    public enum ClientType { AutoguideApp }

    public class Autostar
    {
        public enum Direction { north, south, east, west }

        private bool connected;

        public bool Connected
        {
            get { return connected; }
        }

        /// <summary>
        /// The product answered by the mount
        /// </summary>
        public string ProdStr
        {
            get { return "Autostar"; }
        }

        /// <summary>
        /// The firmware version answered by the mount
        /// </summary>
        public string VerStr
        {
            get { return "43Eg#"; }
        }

        public bool Connect(string port, ClientType client, int timeout)
        {
            connected = true;
            Console.WriteLine("Autostar connected on {0}", port);
            return connected;
        }

        /// <summary>
        /// Moves the mount at guide rate: nsMs milliseconds north or south, ewMs east or west
        /// </summary>
        public void Guide(Direction nsDir, int nsMs, Direction ewDir, int ewMs)
        {
            Console.WriteLine("Guide {0} {1} ms, {2} {3} ms", nsDir, nsMs, ewDir, ewMs);
        }
    }
}
