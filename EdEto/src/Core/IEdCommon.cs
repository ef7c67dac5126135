namespace Ed.Core
{
	/// <summary>
	/// An editor control hosted in a WebView.
	/// </summary>
	public interface IEdCommon
	{
		bool IsDisposed { get; }
	}

	/// <summary>
	/// A diff editor control.
	/// </summary>
	public interface IEdDiff : IEdCommon
	{
	}
}
