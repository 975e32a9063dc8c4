namespace EvtaRo.Services;

/// <summary>
/// The scripts run in every document and the browser's own asset files; OpenAsset returns null for
/// a missing or out-of-folder asset.
/// </summary>
public interface IBrowserScriptProvider
{
    IReadOnlyList<string> GetDocumentScripts();
    Stream OpenAsset(string fileName);
}
