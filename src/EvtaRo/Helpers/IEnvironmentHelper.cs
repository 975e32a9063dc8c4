namespace EvtaRo.Helpers
{
    /// <summary>
    /// Process, user and environment-variable access behind an interface, so callers can be given
    /// another environment.
    /// </summary>
    public interface IEnvironmentHelper
    {
        string[] GetCommandLineArgs();
        string GetUsername();
        string GetUserProfileFolder();
        string GetApplicationDataFolder();
        string? GetAccountCodeFromEnvironmentVariable();
        void SetAccountCodeToUserEnvironmentVariable(string accountCode);
        string? GetMachineEnvironmentVariable(string key);
        string? GetUserEnvironmentVariable(string key);
        void SetUserEnvironmentVariable(string key, string? value);
        void ThreadSleep(int milliseconds);
        System.Version? GetAssemblyVersion();
    }
}
