/*
 * Attribute for fields that records a frame Height value.
 */
namespace Rennonex
{
	[AttributeUsage(AttributeTargets.Field)]
	public class FrameSizeAttribute : Attribute
	{
		public int Height { get; set; }
	}
}
