/*
 * Json.NET converter that reads a value declared as the interface type by deserializing the
 * concrete class, so interface-typed members can be filled; writing is left to the default
 * serializer.
 */
using Newtonsoft.Json;
using System;

namespace OBVAVIK.Excel.Coverters
{
    public class ConcreteConverter<IInterface, TConcrete> : JsonConverter
        where TConcrete : IInterface
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches only the exact interface type, not classes that implement it.
            return typeof(IInterface) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return serializer.Deserialize<TConcrete>(reader);
        }

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
