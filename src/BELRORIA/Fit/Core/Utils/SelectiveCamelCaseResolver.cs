/*
 * Newtonsoft.Json resolver that camel-cases names, except that dictionary types marked
 * NoCamelCaseJson get a plain contract and keep their key casing.
 */
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;

namespace BELRORIA.Fit.Core.Utils
{
    public class SelectiveCamelCaseResolver : CamelCasePropertyNamesContractResolver
    {
        public static BaseContractResolver BaseResolver { get; private set; } = new BaseContractResolver();
        public class BaseContractResolver : DefaultContractResolver { }
        protected override JsonDictionaryContract CreateDictionaryContract(Type objectType)
        {
            Attribute[] attrs = Attribute.GetCustomAttributes(objectType, true);

            // Exact type match, so a subclass of NoCamelCaseJson does not count; the true flag
            // also finds the attribute on base classes.
            if (attrs.Any(x => x.GetType() == typeof(NoCamelCaseJson)))
            {
                return BaseResolver.ResolveContract(objectType) as JsonDictionaryContract;
            }
            return base.CreateDictionaryContract(objectType);
        }
    }
    public class NoCamelCaseJson : Attribute { }
}
