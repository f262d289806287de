/*
 * Turns objects into strings and back, and names the file extension that suits the output.
 */
namespace Belnonia.Agent.Serialization
{
    public interface ISerializer
    {
        string FileExtension { get; }

        T Deserialize<T>(string input);

        string Serialize<T>(T obj);
    }
}
