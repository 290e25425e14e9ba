/*
 * Throws DllNotFoundException unless IsLoaded2 reports the library loaded; otherwise sets exit
 * code 0.
 */
using System;
using SSPConnectorManagerLib;

internal class Program
{
    private static void checkDLLLoaded(string[] args)
    {
        if (!c_SSPConnectorManagerLib.IsLoaded2)
        {
            throw new DllNotFoundException("DLLの初期化に失敗しました");
        }

        // Reached only when the load check passes.
        Environment.ExitCode = 0;
    }
}
