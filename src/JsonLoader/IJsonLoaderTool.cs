/*
 * Writes a class instance to a JSON file and reads one back.
 */
namespace Setup.Common.JsonLoader
{
    public interface IJsonLoaderTool
    {
        void Export<T>(T data, string filePath) where T : class;

        T Import<T>(string filePath) where T : class;
    }
}
