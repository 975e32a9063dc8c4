/*
 * Reads the process arguments once, at construction, and stores a value or null for every
 * StartArgs member. Only the names of arguments starting with "--" are logged, never their values.
 * Each member matches as "--name value" or "--name=value" / "--name:value"; a PATH value then
 * overwrites URL and APP. The getters supply fallbacks for members that were not given.
 */
using EvtaRo.Helpers;
using EvtaRo.Models;
using Microsoft.Extensions.Logging;

namespace EvtaRo.Services
{
    public class CommandLineService : ICommandLineService
    {
        private readonly IEnvironmentHelper _environmentHelper;
        private readonly ILogger<CommandLineService> _logger;

        /// <summary>
        /// Holds a key for every StartArgs member from construction, so the getters' indexer never
        /// throws; null means not supplied.
        /// </summary>
        private Dictionary<StartArgs, string> StartArgDic { get; }

        public CommandLineService(IEnvironmentHelper environmentHelper, ILogger<CommandLineService> logger)
        {
            _environmentHelper = environmentHelper;
            _logger = logger;
            StartArgDic = Enum.GetValues(typeof(StartArgs))
                              .Cast<StartArgs>()
                              .ToDictionary(arg => arg, _ => (string)null);
            InitCommandLineParams();
        }

        private void InitCommandLineParams()
        {
            string[] args = _environmentHelper.GetCommandLineArgs();
            LogCommandLineArgs(args);
            ParseCommandLineArgs(args);
            SetPathDependentArgs();
        }

        private void LogCommandLineArgs(string[] args)
        {
            var arguments = args
                .Where(arg => arg.StartsWith("--", StringComparison.Ordinal))
                .Select(arg => arg.Split(['=', ':'], 2)[0]);
            _logger.LogInformation("Fennotra Browser arguments: {Arguments}", string.Join(", ", arguments));
        }

        private void ParseCommandLineArgs(string[] args)
        {
            foreach (StartArgs arg in Enum.GetValues(typeof(StartArgs)))
            {
                // Member names are lowercased and underscores become hyphens, so COLD_START
                // matches "--cold-start".
                string argName = "--" + arg.ToString().ToLower().Replace("_", "-");

                for (int i = 0; i < args.Length; i++)
                {
                    string currentArg = args[i].Trim();
                    string currentArgLower = currentArg.ToLower();

                    // The name match ignores case, and every branch breaks, so only the first
                    // occurrence of a switch is ever considered.
                    if (IsMatchingArg(argName, currentArgLower))
                    {
                        // Example: in "--width --height 600" the width switch is followed by
                        // another switch, so width stays null and no later "--width" is looked at.
                        if (!HasValue(args, i)) break;
                        StartArgDic[arg] = args[i + 1];
                        break;
                    }
                    else if (IsInlineValueArg(argName, currentArg, currentArgLower))
                    {
                        // The value keeps its original case: "--Width=800" yields "800".
                        StartArgDic[arg] = currentArg.Substring(argName.Length + 1);
                        break;
                    }
                }
            }
        }

        private bool IsMatchingArg(string argName, string currentArgLower) =>
            currentArgLower == argName;

        /// <summary>
        /// A following argument that begins with "--" is treated as the next switch, not as a
        /// value.
        /// </summary>
        private bool HasValue(string[] args, int index) =>
            index + 1 < args.Length && !args[index + 1].StartsWith("--");

        /// <summary>
        /// A separator must sit right after the name, so "--widthx" does not match "--width".
        /// </summary>
        private bool IsInlineValueArg(string argName, string currentArg, string currentArgLower) =>
            currentArg.Length > argName.Length && currentArgLower.StartsWith(argName) &&
            (currentArg[argName.Length] == '=' || currentArg[argName.Length] == ':');

        private void SetPathDependentArgs()
        {
            if (!string.IsNullOrWhiteSpace(StartArgDic[StartArgs.PATH]))
            {
                var normalizedPath = StartArgDic[StartArgs.PATH].Replace("\\", "/");
                var lastIndex = normalizedPath.LastIndexOf("/");
                // Example: PATH "C:\apps\demo\start.html" becomes "C:/apps/demo/start.html", so
                // URL is "C:/apps/demo/index.html" and APP is "start". A PATH with no separator
                // falls back to the directory of its full path, in platform form.
                var baseUrl = lastIndex < 0 ? Path.GetDirectoryName(Path.GetFullPath(normalizedPath)) : normalizedPath.Substring(0, lastIndex);
                StartArgDic[StartArgs.URL] = baseUrl + "/index.html";
                StartArgDic[StartArgs.APP] = Path.GetFileNameWithoutExtension(StartArgDic[StartArgs.PATH]);
            }
        }

        public string GetAppUrl() => StartArgDic[StartArgs.URL] ?? "https://www.app-home.example/";
        public string GetAppName() => StartArgDic[StartArgs.APP] ?? "Other";
        public string GetAppWidth() => StartArgDic[StartArgs.WIDTH] ?? "0";
        public string GetAppHeight() => StartArgDic[StartArgs.HEIGHT] ?? "0";
        /// <summary>
        /// Cold start only when the value is exactly "1"; "true" counts as not cold.
        /// </summary>
        public bool IsColdStart() => (StartArgDic[StartArgs.COLD_START] ?? "0") == "1";
        /// <summary>
        /// No fallback: null when the switch was not given.
        /// </summary>
        public string GetAppToClose() => StartArgDic[StartArgs.CLOSE];
        public string GetAppWait() => StartArgDic[StartArgs.WAIT] ?? "false";
    }
}
