/*
 * Adapts a Newtonsoft JsonSerializer to RestSharp's ISerializer so request bodies are written as
 * indented JSON with double quotes. Both constructors set the content type to application/json.
 * The second constructor takes a preconfigured serializer, and its settings then apply to every
 * Serialize call.
 */
using System.IO;
using Newtonsoft.Json;
using RestSharp.Serializers;

namespace WelmeTia.Omega.Data.Rest
{
    public class RestSharpJsonNetSerializer : ISerializer
    {
        private readonly JsonSerializer _serializer;

        public RestSharpJsonNetSerializer()
        {
            ContentType = "application/json";
            _serializer = new JsonSerializer();
        }

        public RestSharpJsonNetSerializer(JsonSerializer serializer)
        {
            ContentType = "application/json";
            _serializer = serializer;
        }

        public string Serialize(object obj)
        {
            using (var stringWriter = new StringWriter())
            {
                using (var jsonTextWriter = new JsonTextWriter(stringWriter))
                {
                    jsonTextWriter.Formatting = Formatting.Indented;
                    jsonTextWriter.QuoteChar = '"';

                    _serializer.Serialize(jsonTextWriter, obj);

                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// DateFormat, RootElement and Namespace exist only to satisfy ISerializer; Serialize reads
        /// none of them.
        /// </summary>
        public string DateFormat { get; set; }

        public string RootElement { get; set; }

        public string Namespace { get; set; }

        public string ContentType { get; set; }
    }
}
