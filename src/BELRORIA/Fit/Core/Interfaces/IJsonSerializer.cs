using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Watch;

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
