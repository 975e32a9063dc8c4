using System;
using System.Collections.Generic;
using EvtaRo.Helpers;

namespace Fennotra.Tests
{
    /// <summary>
    /// The program's environment with a command line and user variables of the test's own, so that
    /// no test carries stored values to another; everything else is the real EnvironmentHelper.
    /// </summary>
    internal sealed class TestEnvironment(params string[] args) : IEnvironmentHelper
    {
        private readonly EnvironmentHelper _real = new();

        public Dictionary<string, string> Variables { get; } = [];

        public string[] GetCommandLineArgs() => ["EvtaRo.exe", .. args];
        public string GetUsername() => _real.GetUsername();
        public string GetUserProfileFolder() => _real.GetUserProfileFolder();
        public string GetApplicationDataFolder() => _real.GetApplicationDataFolder();
        public string GetAccountCodeFromEnvironmentVariable() => GetUserEnvironmentVariable("FennotraAccountCode");
        public void SetAccountCodeToUserEnvironmentVariable(string accountCode) => SetUserEnvironmentVariable("FennotraAccountCode", accountCode);
        public string GetMachineEnvironmentVariable(string key) => null;
        public string GetUserEnvironmentVariable(string key) => Variables.TryGetValue(key, out var value) ? value : null;
        public void SetUserEnvironmentVariable(string key, string value) => Variables[key] = value;
        public void ThreadSleep(int milliseconds) => _real.ThreadSleep(milliseconds);
        public Version GetAssemblyVersion() => _real.GetAssemblyVersion();
    }
}
