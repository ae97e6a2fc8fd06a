using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Common;
using Shared.Data.Common;

namespace Shared.Client;

/// <summary>
/// The hub's JSON, the same on both ends.
/// </summary>
public static class HubJson
{
    /// <summary>
    /// Reference cycles are left out; fields are included, so that a (created, updated) tuple crosses;
    /// an order criterion crosses as its member path and direction.
    /// </summary>
    public static void Configure(JsonSerializerOptions options)
    {
        options.ReferenceHandler = ReferenceHandler.IgnoreCycles;
        options.IncludeFields = true;
        options.Converters.Add(new OrderCriterionConverter());
    }

    private sealed class OrderCriterionConverter : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
            => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(OrderCriterion<>);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
            => (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert.GetGenericArguments()))!;

        private sealed class Converter<T> : JsonConverter<OrderCriterion<T>>
        {
            public override OrderCriterion<T>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => JsonSerializer.Deserialize<SerializableOrderCriterion>(ref reader, options)?.ToOrderCriterion<T>();

            public override void Write(Utf8JsonWriter writer, OrderCriterion<T> value, JsonSerializerOptions options)
                => JsonSerializer.Serialize(writer, SerializableOrderCriterion.FromOrderCriterion(value), options);
        }
    }
}
