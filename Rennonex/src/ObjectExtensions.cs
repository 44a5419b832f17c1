/*
 * Extension helpers: JSON conversion with shared Newtonsoft settings, casting without exceptions,
 * empty checks, enum display strings, exception data and transfer-rate text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Rennonex
{
	public static class ObjectExtensions
	{
		/// <summary>
		/// Camel-case names, reference loops skipped, and $type written only when a value's runtime
		/// type differs from its declared type; a new settings object is made per call.
		/// </summary>
		private static JsonSerializerSettings Settings(bool ignoreNullValues = false) => new()
		{
			ContractResolver = new CamelCasePropertyNamesContractResolver(),
			ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			TypeNameHandling = TypeNameHandling.Auto,
			NullValueHandling = ignoreNullValues ? NullValueHandling.Ignore : NullValueHandling.Include
		};

		/// <summary>
		/// Nulls are always written here, unlike ToJObject, which drops them by default.
		/// </summary>
		public static string ToJson(this object obj, bool indented = true)
			=> JsonConvert.SerializeObject(obj, indented ? Formatting.Indented : Formatting.None, Settings());

		public static JObject ToJObject(this object obj, bool ignoreNullValues = true)
			=> JObject.FromObject(obj, JsonSerializer.Create(Settings(ignoreNullValues)));

		/// <summary>
		/// Gives default(T), such as null or 0, when obj is null or of another type.
		/// </summary>
		public static T As<T>(this object obj) => obj is T value ? value : default;
	}

	public static class EnumerableExtensions
	{
		public static bool IsEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();
	}

	public static class EnumExtensions
	{
		public static string GetStringValue(this Enum value)
		{
			// A value with no field of its own, such as an undefined number, yields a null field
			// and falls back to ToString.
			var field = value.GetType().GetField(value.ToString());
			var attribute = field?.GetCustomAttributes(typeof(StringValueAttribute), false).FirstOrDefault() as StringValueAttribute;
			return attribute?.Value ?? value.ToString();
		}
	}

	public static class ExceptionExtensions
	{
		public static Exception WithData(this Exception exception, string key, object value)
		{
			exception.Data[key] = value;
			return exception;
		}

		public static Exception WithLineNumber(this Exception exception)
		{
			// Takes the first frame that has a line number; frames report 0 without line
			// information, and then the exception comes back unchanged.
			var frame = new System.Diagnostics.StackTrace(exception, true).GetFrames()?.FirstOrDefault(f => f.GetFileLineNumber() > 0);
			return frame == null ? exception : exception.WithData("LineNumber", frame.GetFileLineNumber());
		}
	}

	public static class NumberExtensions
	{
		private static readonly string[] Units = { "B/s", "KB/s", "MB/s", "GB/s" };

		public static string AsTransferRate(this double bytesPerSecond)
		{
			var unit = 0;
			// Divides by 1024 until below 1024 or at GB/s: 1,500,000 gives 1464.8, then 1.43,
			// shown as "1.4 MB/s"; larger rates stay in GB/s.
			while (bytesPerSecond >= 1024 && unit < Units.Length - 1)
			{
				bytesPerSecond /= 1024;
				unit++;
			}
			return $"{bytesPerSecond:0.#} {Units[unit]}";
		}
	}
}
