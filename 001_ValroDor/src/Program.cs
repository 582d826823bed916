using System;

namespace ValroDor
{
    internal static class Program
    {
        /// <summary><c>ValroDor.exe --agent --server=URL</c> (as <see cref="PrintAgent.StartDetached"/> starts it) runs the agent;
        /// <c>ValroDor.exe --server=URL</c> remembers the server and starts a detached agent unless one is running.</summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string server = null;
            bool agent = false;
            foreach (var a in args)
            {
                if (a == "--agent") agent = true;
                else if (a.StartsWith("--server=", StringComparison.Ordinal)) server = a.Substring("--server=".Length);
            }
            if (agent) return PrintAgent.Run(server);
            if (string.IsNullOrEmpty(server)) return 0;
            PrintAgent.RememberServer(server);
            if (!PrintAgent.IsRunning()) PrintAgent.StartDetached(server);
            return 0;
        }
    }
}
