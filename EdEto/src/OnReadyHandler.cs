namespace Ed.Eto
{
	/// <summary>
	/// Represents the handler for <see cref="EdCommon{THandler}.IHandler.OnReady"/>.
	/// </summary>
	public delegate void OnReadyHandler();
}
