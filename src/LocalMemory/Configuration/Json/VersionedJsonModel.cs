/*
 * Reads versioned JSON into the latest model type. The converter loads the object and reads its
 * integer "Version" property. It then asks the subclass for a model object of that version, lets
 * the serializer fill it, and has that model convert itself to the latest type. Writing is not
 * supported, so the converter serves reads only.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace SolmeLix.LocalMemory.Configuration.Json
{
    internal abstract class VersionedJsonModel<TLatestModel> : IVersionedModel
    {
        /// <summary>
        /// Each versioned model maps its own fields onto the latest model, which lets old files be
        /// read into the current shape.
        /// </summary>
        internal abstract TLatestModel ConvertToLatestModelVersion();

        public VersionedJsonModel(int version)
        {
            Version = version;
        }

        public int Version { get; }
    }

    internal abstract class VersionedJsonReadConverter<TLatestModel> : JsonConverter<TLatestModel>
    {
        protected abstract VersionedJsonModel<TLatestModel> GetVersionedModel(int modelVersion);

        public override TLatestModel ReadJson(JsonReader reader, Type objectType, TLatestModel existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null yields the default value without consulting any version.
            if (reader.TokenType == JsonToken.Null) return default;
            var jObject = JObject.Load(reader);
            // The object must carry an integer Version property; it chooses which model subclass
            // receives the data.
            var modelVersion = (int)jObject["Version"];
            var versionModel = GetVersionedModel(modelVersion);
            serializer.Populate(jObject.CreateReader(), versionModel);
            return versionModel.ConvertToLatestModelVersion();
        }

        public override void WriteJson(JsonWriter writer, TLatestModel value, JsonSerializer serializer)
        {
            // Serialization through this converter always throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the exception but does not throw it; a subclass throws the result when
        /// GetVersionedModel gets a version it does not handle.
        /// </summary>
        protected JsonException GetUnknownVersionException(int modelVersion)
        {
            return new JsonException($"Unknown model version: '{modelVersion}'");
        }
    }
}
