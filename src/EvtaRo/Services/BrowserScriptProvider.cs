/*
 * Serves files from a BrowserAssets folder beside the executable: the text of main.js as the only
 * document script, and read-only streams for assets named by a bare file name. main.js is read on
 * first use and then cached for the life of the instance.
 */
namespace EvtaRo.Services;

public sealed class BrowserScriptProvider : IBrowserScriptProvider
{
    private readonly string _assetsFolder;
    private readonly string _assetsFolderPrefix;
    private readonly Lazy<string> _mainScript;

    public BrowserScriptProvider()
    {
        _assetsFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "BrowserAssets"));
        // The trailing separator makes the prefix test in OpenAsset reject sibling folders whose
        // names merely begin with the assets folder's name.
        _assetsFolderPrefix = _assetsFolder + Path.DirectorySeparatorChar;
        _mainScript = new Lazy<string>(() =>
            File.ReadAllText(Path.Combine(_assetsFolder, "main.js")));
    }

    public IReadOnlyList<string> GetDocumentScripts()
    {
        return new[] { _mainScript.Value };
    }

    public Stream OpenAsset(string fileName)
    {
        // Only a bare file name is accepted; anything with a root, a separator or a dot-only name
        // yields null, as does a missing file.
        if (string.IsNullOrWhiteSpace(fileName) || Path.IsPathRooted(fileName) ||
            fileName == "." || fileName == ".." ||
            fileName.IndexOfAny(new[]
            {
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar
            }) >= 0)
        {
            return null;
        }

        string path = Path.GetFullPath(Path.Combine(_assetsFolder, fileName));
        // Second containment check on the fully resolved path; a file removed between this check
        // and the open is still reported as null by the catches below.
        if (!path.StartsWith(_assetsFolderPrefix, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path))
        {
            return null;
        }

        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }
}
