namespace Ed.Common
{
	/// <summary>
	/// A completion offered by the language service.
	/// </summary>
	public class CompletionItem
	{
		public string label { get; set; }
		public string kind { get; set; }
	}
}
