/*
 * Attaches a display string to an enum field; GetStringValue reads it, or else falls back to the
 * field's name.
 */
namespace Rennonex
{
	[AttributeUsage(AttributeTargets.Field)]
	public class StringValueAttribute : Attribute
	{
		public StringValueAttribute(string value) => Value = value;

		public string Value { get; }
	}
}
