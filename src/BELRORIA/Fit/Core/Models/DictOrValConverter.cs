/*
 * Holds arbitrary nested JSON as a tree of DictOrVal nodes and queries it by dotted paths.
 * DictOrValConverter turns JSON objects into dictionary nodes, arrays into value nodes holding
 * DictOrVal arrays, and other tokens into value nodes, then writes them back the same way.
 * CombinedWidgetAppData keys the top level and resolves paths like "app.section.list[2]" down the
 * tree, converting the type at the last step. It also merges incoming data one level below its top
 * keys.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Models
{
    [NoCamelCaseJson()]
    public class DictOrValConverter : JsonConverter
    {
        /// <summary>
        /// All nested reads and writes go through this serializer instead of the caller's, so the
        /// outer serializer's contract resolver does not apply inside DictOrVal trees.
        /// </summary>
        JsonSerializer _noCamelCaseSerializer;
        public DictOrValConverter():base()
        {
            _noCamelCaseSerializer = new JsonSerializer();
            _noCamelCaseSerializer.ContractResolver = SelectiveCamelCaseResolver.BaseResolver;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DictOrVal);
        }

        /// <summary>
        /// existingValue and the passed serializer are ignored. Each DictOrVal nested in the result
        /// is produced by this converter again, through the JsonConverter attribute on DictOrVal.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.StartObject)
            {

                return new DictOrVal(true)
                {
                    Dict = this._noCamelCaseSerializer.Deserialize<Dictionary<string, DictOrVal>>(reader),
                };
            }
            else if (reader.TokenType == JsonToken.StartArray)
            {

                // Arrays become value nodes whose Val is a DictOrVal[], which TryGetPropertyPath
                // relies on for [n] indexing and array conversion.
                return new DictOrVal(false)
                {
                    Val = this._noCamelCaseSerializer.Deserialize<DictOrVal[]>(reader),
                };
            }
            else
            {
                // Any other token lands in Val as whatever the serializer produces for it, with
                // Dict left null.
                return new DictOrVal(false)
                {
                    Val = this._noCamelCaseSerializer.Deserialize(reader),
                };
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var toWrite = value as DictOrVal;
            if (toWrite == null)
            {
                writer.WriteNull();
                return;
            }
            // The presence of Dict, not IsDict, decides the output shape; a node with neither set
            // writes Val, which is null.
            if (toWrite.Dict != null)
            {
                _noCamelCaseSerializer.Serialize(writer, toWrite.Dict);
            }
            else 
            {
                _noCamelCaseSerializer.Serialize(writer, toWrite.Val);
            }
        }
    }

    /// <summary>
    /// Nested dictionaries are not in terms of this format, but we want to maintain app specific data naming schemes.
    /// Hence, DictOrVal.
    /// </summary>
    [JsonConverter(typeof(DictOrValConverter))]
    public class DictOrVal
    {
        /// <summary>
        /// Construct the obj with the dict/val state correctly initialized.
        /// </summary>
        /// <param name="isDict">If its a dict or not</param>
        public DictOrVal(bool isDict) 
        {
            IsDict = isDict;
        }

        /// <summary>
        /// If its a dictionary, this will be set.
        /// </summary>
        public Dictionary<string, DictOrVal> Dict { get; set; }

        /// <summary>
        /// Otherwise, the value will be set.
        /// </summary>
        public object Val { get; set; }
        
        /// <summary>
        /// True if its dictionary, else, its a value.
        /// </summary>
        public bool IsDict { get; private set; }
    }

    [NoCamelCaseJson()]
    public class CombinedWidgetAppData : Dictionary<string, DictOrVal>
    {
        /// <summary>
        /// Returns a new outer dictionary node whose entries are the same DictOrVal instances held
        /// here, so changes inside those nodes show in both.
        /// </summary>
        public DictOrVal ToDictOrVal()
        {
            var thisDictOrVal = new DictOrVal(true);
            thisDictOrVal.Dict = new Dictionary<string, DictOrVal>();
            foreach (var key in this.Keys)
            {
                thisDictOrVal.Dict.Add(key, this[key]);
            }
            return thisDictOrVal;
        }

        /// <summary>
        /// Resolves props[index] and the segments after it within dict. A segment may end in [n]:
        /// "scores[2]" looks up "scores" and then takes element 2 of its array value. A missing
        /// key, a malformed or out-of-range index, a non-dictionary intermediate node or a failed
        /// conversion yields default(T) instead of throwing.
        /// </summary>
        private T TryGetPropertyPath<T>(Dictionary<string, DictOrVal> dict, string[] props, int index)
        {
            try
            {
                string prop = props[index];

                var iStart = prop.IndexOf('[');
                int elementIndex = -1;
                if (iStart >= 0)
                {
                    var iEnd = prop.IndexOf(']', iStart);
                    // Without a closing bracket IndexOf returns -1, which is below iStart.
                    if (iEnd < iStart)
                    {
                        return default(T);
                    }
                    if (!int.TryParse(prop.Substring(iStart + 1, iEnd - iStart - 1), out elementIndex))
                    {
                        return default(T);
                    }
                    prop = prop.Substring(0, iStart);
                }

                if (!dict.TryGetValue(prop, out DictOrVal dictOrVal)) 
                {
                    return default(T);
                }
                
                if (elementIndex > -1)
                {
                    var asList = dictOrVal.Val as System.Collections.Generic.IList<DictOrVal>;
                    if (asList == null)
                    {
                        return default(T);
                    }
                    if (elementIndex >= asList.Count)
                    {
                        return default(T);
                    }
                    dictOrVal = asList[elementIndex];
                }

                // GetUpperBound(0) is the last index, so this branch handles the final segment;
                // for three segments it runs at index 2.
                if (index >= props.GetUpperBound(0))
                {
                    try
                    {
                        // Array targets convert element by element, and an element that fails
                        // keeps the element type's default, so reading [1, "x", 3] as int[] gives
                        // {1, 0, 3}.
                        if (typeof(T).IsArray && dictOrVal.Val?.GetType()?.IsArray == true) 
                        {
                            var asArray = dictOrVal.Val as DictOrVal[];
                            var desiredType = typeof(T).GetElementType();
                            var resultList = Array.CreateInstance(desiredType, asArray.Length);
                            for (int i = 0; i < asArray.Length; ++i)
                            {
                                var element = asArray[i]?.Val;
                                try
                                {
                                    resultList.SetValue(Convert.ChangeType(element, desiredType), i);
                                }
                                catch {
                                }
                            }
                            return (T)(object)resultList;
                        }
                        else if (typeof(T).IsValueType)
                        {
                            // Value types go through Convert.ChangeType, so a JSON integer read as
                            // float converts. A null Val throws here and is caught, returning
                            // default.
                            return (T)Convert.ChangeType(dictOrVal.Val, typeof(T));
                        }
                        else 
                        {
                            // Reference types need Val to already be of that type; a mismatch
                            // throws InvalidCastException, which is caught.
                            return (T)dictOrVal.Val;
                        }
                    }
                    catch 
                    {
                        return default(T);
                    }
                }
                else 
                {
                    if (!dictOrVal.IsDict)
                    {
                        return default(T);
                    }
                    return TryGetPropertyPath<T>(dictOrVal.Dict, props, index + 1);
                }
            }
            catch (Exception )
            {
                return default(T);
            }
        }

        /// <summary>
        /// The first segment names a top-level entry, which must be a dictionary node and takes no
        /// [n] index. At least one more segment is needed, so "app" alone returns default;
        /// "app.stats.best" reads this["app"].Dict["stats"].Dict["best"].
        /// </summary>
        public T TryGetPropertyPath<T>(string propertyPath)
        {
            if (propertyPath == null)
            {
                return default(T);
            }
            var split = propertyPath.Split('.');
            if (split.Length < 2)
            {
                return default(T);
            }
            DictOrVal rootDict = null;
            if (!this.TryGetValue(split[0], out rootDict))
            {
                return default(T);
            }
            if (!rootDict.IsDict)
            {
                return default(T);
            }
            
            return TryGetPropertyPath<T>(rootDict.Dict, split, 1);
        }

        /// <summary>
        /// Top-level keys absent here are added by reference. For keys present on both sides, the
        /// incoming node's direct children replace or join the existing node's children one level
        /// deep, so a nested dictionary under a child is replaced whole. Both sides are expected to
        /// be dictionary nodes, because a value node has a null Dict. An incoming null node is
        /// skipped.
        /// </summary>
        public void MergeIn(CombinedWidgetAppData toMergeIn)
        {
            if (toMergeIn == null)
            {
                return;
            }
            // Serializes merges only against other code that also locks this instance; unlocked
            // reads and writes are not blocked.
            lock (this)
            {
                foreach (var key in toMergeIn.Keys)
                {
                    if (!this.ContainsKey(key))
                    {
                        this.Add(key, toMergeIn[key]);
                    }
                    else
                    {
                        var existing = this[key];
                        var new_ = toMergeIn[key];
                        if (new_ != null)
                        {
                            foreach (var deepKey in new_.Dict.Keys)
                            {
                                if (existing.Dict.ContainsKey(deepKey))
                                {
                                    existing.Dict[deepKey] = new_.Dict[deepKey];
                                }
                                else
                                {
                                    existing.Dict.Add(deepKey, new_.Dict[deepKey]);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
