/*
 * Writes one object to a file as JSON through Newtonsoft.Json, either indented or compact,
 * replacing the file's previous contents.
 */
using System.IO;
using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Configuration.Json
{
    internal class Utf8JsonFileWriter<T>
    {
        private readonly string _filePath;
        private readonly Formatting _jsonFormatting;

        public Utf8JsonFileWriter(string filePath, bool useIndentedFormatting = false)
        {
            _filePath = filePath;
            _jsonFormatting = useIndentedFormatting ? Formatting.Indented : Formatting.None;
        }

        public void Write(T fileData)
        {
            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                Formatting = _jsonFormatting
            });
            // OpenOrCreate does not truncate the file, so existing content is cut to zero length
            // below. Without that, a shorter document would leave old trailing bytes after the new
            // JSON.
            using (var fileStream = new FileStream(_filePath, FileMode.OpenOrCreate))
            using (var streamWriter = new StreamWriter(fileStream))
            using (var jsonWriter = new JsonTextWriter(streamWriter))
            {
                if (fileStream.Length > 0)
                {
                    fileStream.SetLength(0);
                }

                // Disposing the writers in reverse order flushes the JSON to the stream before the
                // file is closed.
                serializer.Serialize(jsonWriter, fileData);
            }
        }
    }
}
