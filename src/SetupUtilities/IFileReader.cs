/*
 * Returns the whole text of the named file; JsonSerializer reads its input through it.
 */
namespace SetupUtilities
{
    public interface IFileReader
    {
        string ReadFile(string filename);
    }
}
