namespace SpySharpLibrary
{
	/// <summary>
	/// Receives every event that a SpySharpEventWatcher hooks: the generated FireCallback calls
	/// EventCallback with the event's name and its arguments.
	/// </summary>
	public interface ISpySharpCallback
	{
		void EventCallback(string name, object[] parameters);
	}
}
