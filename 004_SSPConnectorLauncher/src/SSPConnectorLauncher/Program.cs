/*
 * Ends normally only if c_SSPConnectorManagerLib.IsLoaded2 is true; otherwise the unhandled
 * exception stops the process.
 */
using System;

namespace SSPConnectorLauncher
{
    class Program
    {
        static void Main(string[] args)
        {
            if (!SSPConnectorManagerLib.c_SSPConnectorManagerLib.IsLoaded2 )
            {
                throw new DllNotFoundException("DLLの初期化に失敗しました");
            }
            // Reached only after the load check passes.
            Environment.ExitCode = 0;
        }
    }
}
