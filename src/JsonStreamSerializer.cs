/*
 * Reads and writes JToken trees as indented UTF-8 JSON without a byte order mark, leaving the
 * caller's stream open after each call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;

namespace QuareFen.Configuration
{
	internal class JsonStreamSerializer
	{
		public JsonStreamSerializer()
		{
			this.serializer = JsonSerializer.Create();
		}

		public JToken Deserialize(Stream stream)
		{
			using (StreamReader sr = new StreamReader(stream, encoding, false, defaultBufferSize, true))
			using (JsonTextReader jsonReader = new JsonTextReader(sr))
			{
				// The as cast yields null when the deserialized value is not a JToken.
				return this.serializer.Deserialize(jsonReader) as JToken;
			}
		}

		public void Serialize(Stream stream, JToken data)
		{
			using (StreamWriter streamWriter = new StreamWriter(stream, encoding, defaultBufferSize, leaveOpen: true))
			using (JsonTextWriter jsonWriter = new JsonTextWriter(streamWriter) { Formatting = Formatting.Indented })
			{
				this.serializer.Serialize(jsonWriter, data);
				jsonWriter.Flush();
				// Cuts the stream at the end of the new data, so bytes left from longer earlier
				// content are removed; the stream must support SetLength.
				stream.SetLength(stream.Position);
			}
		}

		/// <summary>
		/// No byte order mark is written, and invalid bytes throw instead of being replaced.
		/// </summary>
		private static Encoding encoding = new UTF8Encoding(false, true);
		private const int defaultBufferSize = 4096;
		private readonly JsonSerializer serializer;
	}
}
