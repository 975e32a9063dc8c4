/*
 * Reads an entire file as text and closes it before returning.
 */
using System.IO;

namespace SetupUtilities
{
    public class FileReader : IFileReader
    {
        public string ReadFile(string filename)
        {
            using (var reader = File.OpenText(filename))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
