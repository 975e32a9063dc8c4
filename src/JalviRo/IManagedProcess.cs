/*
 * Abstractions of a running process and of finding processes by name, so shutdown code can wait
 * for and kill them without Process.
 */
using System;
using System.Collections.Generic;

namespace JalviRo
{
    internal interface IManagedProcessProvider
    {
        IEnumerable<IManagedProcess> GetProcessesByName(string processName);
    }

    internal interface IManagedProcess : IDisposable
    {
        int Id { get; }
        string ExecutablePath { get; }
        bool HasExited { get; }
        void Kill();
        bool WaitForExit(int milliseconds);
    }
}
