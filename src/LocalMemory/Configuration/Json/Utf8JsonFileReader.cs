/*
 * Reads a JSON file into a T with Newtonsoft.Json, using caller-supplied serializer settings so
 * that any registered converters take part. A missing file, bad JSON or a throwing converter is
 * traced and swallowed, and the caller gets a freshly constructed T instead of an exception.
 */
namespace SolmeLix.LocalMemory.Configuration.Json {
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using Utils;

    internal class Utf8JsonFileReader<T> where T : new() {
        private readonly string _filePath;
        private readonly JsonSerializerSettings _jsonSerializerOptions;

        public Utf8JsonFileReader(string filePath) : this(filePath, new JsonSerializerSettings()) {
        }

        public Utf8JsonFileReader(string filePath, JsonSerializerSettings jsonSerializerOptions) {
            _filePath = filePath;
            _jsonSerializerOptions = jsonSerializerOptions;
        }

        public T Read() {
            try {
                var jsonSerializer = JsonSerializer.Create(_jsonSerializerOptions);
                // FileMode.Open throws when the file is absent, and that is handled by the catch
                // below.
                using (var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
                using (var sr = new StreamReader(fs))
                using (var jr = new JsonTextReader(sr)) {
                    // An empty file deserializes to null, which is replaced by a new T.
                    return jsonSerializer.Deserialize<T>(jr) ?? new T();
                }
            } catch (Exception ex) {
                // The caller cannot tell this default from a successfully read object.
                ApiTrace.Message("Could not read JSON file '{0}'\n{1}", _filePath, ex);
                return new T();
            }
        }
    }
}
