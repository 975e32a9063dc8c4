/*
 * Turns JSON text, or the JSON in a named file, into an object of a class type.
 */
namespace SetupUtilities
{
    public interface ISerializer
    {
        T Deserialize<T>(string jsonstring) where T : class;

        T DeserializeFromFile<T>(string filename) where T : class;
    }
}
