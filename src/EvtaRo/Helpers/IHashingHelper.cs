/*
 * A single method that returns an MD5 hash of the given string as text.
 */
namespace EvtaRo.Helpers
{
    public interface IHashingHelper
    {
        string Md5Hash(string input);
    }
}
