/*
 * Deserializes JSON text with a new JavaScriptSerializer for each call. DeserializeFromFile first
 * reads the file's text through the injected IFileReader, then passes that text to Deserialize.
 */
using System.Web.Script.Serialization;

namespace SetupUtilities
{
    public class JsonSerializer : ISerializer
    {
        private readonly IFileReader _fileReader;

        public JsonSerializer(IFileReader fileReader)
        {
            _fileReader = fileReader;
        }
        
        public T Deserialize<T>(string jsonstring) where T : class
        {
            var serializer = new JavaScriptSerializer();

            return serializer.Deserialize<T>(jsonstring);
        }
        
        public T DeserializeFromFile<T>(string filename) where T : class
        {
            return Deserialize<T>(_fileReader.ReadFile(filename));
        }
    }
}
