/*
 * Carries the name of what changed; Configuration passes the setting key.
 */
namespace Rennonex.Download.Engine
{
	public class PropertyChangedEventArgs : EventArgs
	{
		public PropertyChangedEventArgs(string propertyName) => PropertyName = propertyName;

		public string PropertyName { get; }
	}
}
