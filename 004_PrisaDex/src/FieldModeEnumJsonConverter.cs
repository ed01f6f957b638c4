namespace PrisaDex
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System;

    public class FieldModeEnumJsonConverter : StringEnumConverter
    {
        /// <summary>
        /// The converter only reads; writing falls back to default serialization.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanRead => true;

        /// <summary>
        /// Returning false means the converter runs only where it is attached by attribute, never
        /// when it is registered globally.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return false;
        }

        /// <summary>
        /// The old value was Any--so you get wonky looking configs that say any for mode.
        /// All the others were blank for <c>null</c> and this makes them all work the same in that respect.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value.</param>
        /// <param name="serializer">The serializer.</param>
        /// <returns>The <see cref="FieldMode"/> or some <c>object</c>.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A null or missing mode is read as Disabled, which is the same default used by the
            // filter method.
            if ((reader.TokenType == JsonToken.Null)
                || reader.Value == null)
            {
                return FieldMode.Disabled;
            }
            else if (reader.TokenType == JsonToken.String && reader.Value.ToString().Equals("<Any>", StringComparison.InvariantCultureIgnoreCase))
            {
                return FieldMode.Disabled;
            }
            
            return base.ReadJson(reader, objectType, existingValue, serializer);
        }
    }
}
