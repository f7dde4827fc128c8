/*
 * Converts EQ points to and from compact JSON arrays through Newtonsoft.Json. Writing emits an
 * optional filter name, then frequency, level and Q. Reading accepts an optional leading filter
 * string, then frequency and gain, an optional Q, and an optional trailing "bw" marker. Reading
 * returns an EqPointViewModel that wraps the rebuilt EqPoint.
 */
using System;
using Common.Interfaces.Core.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cores.AudCalibration.ViewModels
{
    class JsonEqPointConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            EqPoint point = value as EqPoint;
            Formatting oldFormat = writer.Formatting;
            try
            {
                writer.WriteStartArray();
                // Formatting is switched to None after the array opens so the values stay on one
                // line. The finally block restores the caller's setting even if a write throws.
                writer.Formatting = Formatting.None;
                // Peaking is left out because the reader assumes Peaking when the first element is
                // not a string.
                if (point.Filter != EqPoint.FilterType.Peaking) writer.WriteValue(point.Filter.ToString());
                writer.WriteValue(point.Frequency);
                writer.WriteValue(point.Level);
                writer.WriteValue(point.Q);
                writer.WriteEndArray();
            }
            finally
            {
                writer.Formatting = oldFormat;
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken arrayToken = JToken.Load(reader);
            // Anything other than an array with at least two elements is rejected with the
            // offending token in the message.
            if (!(arrayToken is JArray array)||array.Count<2) throw new JsonSerializationException($"Parsing exception, token: {arrayToken}");
            EqPoint.FilterType filterType = EqPoint.FilterType.Peaking;
            int offset = 0;
            if (array[offset].Type==JTokenType.String)
            {
                filterType=array[offset].ToObject<EqPoint.FilterType>();
                offset++;
            }
            int freq=(int)array[offset++];
            double gain=(double)array[offset++];
            // Example: [1000, -3.5, 2, "bw"] gives Peaking, 1000, -3.5, q 2 and isQ false. [250,
            // 6] gives q 0.5 and isQ true.
            double q=array.Count>offset?(double)array[offset++]:0.5;
            bool isQ=true;
            if (array.Count>offset&&array[offset].Type==JTokenType.String&&array[offset].ToString().Equals("bw", StringComparison.InvariantCultureIgnoreCase))isQ=false;
            return new EqPointViewModel(new EqPoint(filterType, freq, gain, q, isQ));
        }

        public override bool CanConvert(Type objectType)
        {
            // Also matches types derived from EqPoint.
            return typeof(EqPoint).IsAssignableFrom(objectType);
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
    }
}
