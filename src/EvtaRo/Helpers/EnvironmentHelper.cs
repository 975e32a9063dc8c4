/*
 * Exposes process, folder, environment-variable, sleep and assembly-version queries through an
 * interface. The account code is read from the machine-level variable first and from the user
 * level only when the machine value is missing; it is written only at user level. User-level reads
 * and writes depend on the platform: on Win32NT they use EnvironmentVariableTarget.User, and
 * elsewhere they read and write values under the registry key held in USER_ENVIRONMENT_KEY.
 */
using System.Threading;
using Microsoft.Extensions.Configuration;

namespace EvtaRo.Helpers
{
    public class EnvironmentHelper : IEnvironmentHelper
    {
        private const string ACCOUNT_CODE_KEY = "FennotraAccountCode";

        public string[] GetCommandLineArgs() => System.Environment.GetCommandLineArgs();

        public string GetUsername() => System.Environment.UserName;

        public string GetUserProfileFolder() =>
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);

        public string GetApplicationDataFolder() =>
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

        public string? GetEnvironmentVariable(string key) => System.Environment.GetEnvironmentVariable(key);

        public string? GetAccountCodeFromEnvironmentVariable()
        {
            // A machine value that is empty or whitespace counts as missing and falls through to
            // the user lookup, whose result is returned as is, even if null.
            var accountCode = this.GetMachineEnvironmentVariable(ACCOUNT_CODE_KEY);
            if (string.IsNullOrWhiteSpace(accountCode))
                accountCode = this.GetUserEnvironmentVariable(ACCOUNT_CODE_KEY);
            return accountCode;
        }

        public void SetAccountCodeToUserEnvironmentVariable(string accountCode) =>
            this.SetUserEnvironmentVariable(ACCOUNT_CODE_KEY, accountCode);

        public string? GetMachineEnvironmentVariable(string key) =>
            System.Environment.GetEnvironmentVariable(key, System.EnvironmentVariableTarget.Machine);

        /// <summary>
        /// Off Windows (Mono keeps no user variables) the user's variables are kept where Windows
        /// keeps them: under HKEY_CURRENT_USER\Environment, in Mono's registry.
        /// </summary>
        private const string USER_ENVIRONMENT_KEY = @"HKEY_CURRENT_USER\Environment";

        /// <summary>
        /// Only Win32NT counts as Windows; every other PlatformID takes the registry path.
        /// </summary>
        private static bool IsWindows => System.Environment.OSVersion.Platform == System.PlatformID.Win32NT;

        public string? GetUserEnvironmentVariable(string key) => IsWindows ?
            System.Environment.GetEnvironmentVariable(key, System.EnvironmentVariableTarget.User) :
            Microsoft.Win32.Registry.GetValue(USER_ENVIRONMENT_KEY, key, null) as string;

        public void SetUserEnvironmentVariable(string key, string? value)
        {
            // A null value removes the variable: on Windows through SetEnvironmentVariable,
            // elsewhere by deleting the registry value, where the false argument keeps an absent
            // value from throwing and the null-conditional skips an absent Environment subkey.
            if (IsWindows)
                System.Environment.SetEnvironmentVariable(key, value, System.EnvironmentVariableTarget.User);
            else if (value is not null)
                Microsoft.Win32.Registry.SetValue(USER_ENVIRONMENT_KEY, key, value);
            else
                using (var environment = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Environment", true))
                    environment?.DeleteValue(key, false);
        }

        public void ThreadSleep(int milliseconds) => Thread.Sleep(milliseconds);

        public System.Version? GetAssemblyVersion() => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        public string GetUserProfileFolderPath() =>
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
    }
}
