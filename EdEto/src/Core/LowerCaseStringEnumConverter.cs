using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ed.Core
{
	/// <summary>
	/// Writes an enum as its name in lower case and reads that name back, in any case.
	/// </summary>
	public class LowerCaseStringEnumConverter<T> : JsonConverter<T>
		where T : struct, Enum
	{
		public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
			Enum.TryParse(reader.GetString(), true, out T value) ? value : throw new JsonException($"Unknown {typeof(T).Name}: {reader.GetString()}");

		public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
			writer.WriteStringValue(value.ToString().ToLowerInvariant());
	}
}
