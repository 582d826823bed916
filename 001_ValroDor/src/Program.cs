using System;

namespace ValroDor
{
    internal static class Program
    {
        /// <summary><c>ValroDor.exe --agent --server=URL</c> (as <see cref="PrintAgent.StartDetached"/> starts it).</summary>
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
            return agent ? PrintAgent.Run(server) : 0;
        }
    }
}
