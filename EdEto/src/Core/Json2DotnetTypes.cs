namespace Ed.Core.Json2DotnetTypes
{
	/// <summary>
	/// A monaco-editor keyboard event.
	/// </summary>
	public class KeyboardEvent
	{
	}

	/// <summary>
	/// A monaco-editor content changed event.
	/// </summary>
	public class ModelContentChangedEvent
	{
	}
}
