/*
 * Wraps one Newtonsoft JsonSerializer, configured with a SelectiveCamelCaseResolver, behind a JSON
 * serializer interface offering string and stream round trips. Each method builds a fresh reader
 * or writer around its input and disposes it when done. The shared serializer instance carries
 * only settings between calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Text;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Services
{
    public class NewtonsoftSerializer : IJsonSerializer
    {
        private JsonSerializer _serializer;
        public NewtonsoftSerializer()
        {
            _serializer = new JsonSerializer();

            // The contract resolver decides property naming for both serializing and
            // deserializing, so changing it changes the JSON read and written by every method
            // here.
            _serializer.ContractResolver = new SelectiveCamelCaseResolver();
        }
        public T DeserializeObject<T>(string json)
        {
            using (TextReader tr = new StringReader(json))
            using (JsonTextReader jtr = new JsonTextReader(tr))
            {
                return _serializer.Deserialize<T>(jtr);
            }
        }
        public object DeserializeObject(string json, Type type)
        {
            using (TextReader tr = new StringReader(json))
            using (JsonTextReader jtr = new JsonTextReader(tr))
            {
                return _serializer.Deserialize(jtr, type);
            }
        }
        public T DeserializeObject<T>(Stream s)
        {
            // The stream is decoded as UTF-8 without byte-order-mark detection, with a 1024-byte
            // buffer, and leaveOpen lets the caller keep using or disposing the stream.
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8, false, 1024, true)) // leaveOpen = true
            using (JsonTextReader jtr = new JsonTextReader(sr))
            {
                return _serializer.Deserialize<T>(jtr);
            }
        }

        public string SerializeObject(object obj)
        {
            using (var sw = new StringWriter())
            {
                // The JsonTextWriter is disposed before ToString so its buffered output is flushed
                // into the StringWriter first.
                using (JsonTextWriter writer = new JsonTextWriter(sw))
                {
                    _serializer.Serialize(writer, obj);
                }
                return sw.ToString();
            }
        }
        public void SerializeObjectToStream(object obj, Stream stream)
        {
            // Disposing both writers flushes the JSON into the stream, and leaveOpen true keeps
            // the caller's stream open afterwards.
            using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8, 1024, true))
            using (JsonTextWriter jsonWriter = new JsonTextWriter (writer))
            {
                _serializer.Serialize(jsonWriter, obj);
            }
        }
    }
}
