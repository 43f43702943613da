/*
 * JSON conversion to and from strings and streams, with a runtime Type overload for callers that
 * only know the target type at run time.
 */
using System;
using System.IO;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IJsonSerializer
    {
        T DeserializeObject<T>(string json);
        object DeserializeObject(string json, Type type);
        T DeserializeObject<T>(Stream s);
        string SerializeObject(object obj);
        void SerializeObjectToStream(object obj, Stream stream);
    }
}
