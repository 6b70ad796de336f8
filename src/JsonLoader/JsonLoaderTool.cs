/*
 * Saves objects as indented JSON and reads them back with Newtonsoft.Json. Both methods add .json
 * to a path with no extension, so Export and Import can use the same name.
 */
using Newtonsoft.Json;
using System.IO;

namespace Setup.Common.JsonLoader
{
    public class JsonLoaderTool : IJsonLoaderTool
    {
        public void Export<T>(T data, string filePath) where T : class
        {
            // For example, settings becomes settings.json, while settings.txt is kept as it is.
            if (!(Path.HasExtension(filePath)))
            {
                filePath += ".json";
            }

            // CreateText replaces any existing file, and the using block flushes and closes it
            // once serialization ends.
            using (StreamWriter file = File.CreateText(filePath))
            {
                var serializer = new JsonSerializer
                {
                    Formatting = Formatting.Indented
                };
                serializer.Serialize(file, data);
            }
        }

        public T Import<T>(string filePath) where T : class
        {
            // Applies the same extension rule as Export, so a file saved as settings is read back
            // from settings.json.
            if (!(Path.HasExtension(filePath)))
            {
                filePath += ".json";
            }

            string json = File.ReadAllText(filePath);
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
