using System.Collections.Generic;

namespace Ed.Core.Models
{
	/// <summary>
	/// One popup state posted by the editor page: caret, palette, completion list and signature.
	/// </summary>
	public class PopupsMessage
	{
		/// <summary>
		/// Rises from 1 with every message.
		/// </summary>
		public long Seq { get; set; }
		/// <summary>
		/// When the page sent the message and when the key that caused it was pressed, in
		/// milliseconds since the Unix epoch.
		/// </summary>
		public double Time { get; set; }
		public double KeyTime { get; set; }
		public PopupsCaret Caret { get; set; }
		public PopupsTheme Theme { get; set; }
		public PopupsSuggest Suggest { get; set; }
		public PopupsSignature Signature { get; set; }
	}

	/// <summary>
	/// The caret and the start of its word, in the editor control's coordinates.
	/// </summary>
	public class PopupsCaret
	{
		public double X { get; set; }
		public double Y { get; set; }
		public double WordX { get; set; }
		public double Height { get; set; }
	}

	public class PopupsSuggest
	{
		/// <summary>
		/// Null keeps the items last sent for the same list version.
		/// </summary>
		public PopupsSuggestItem[] Items { get; set; }
		public int ListVersion { get; set; }
		public int Focused { get; set; }
		public PopupsDocs Docs { get; set; }
	}

	public class PopupsSuggestItem
	{
		public string Label { get; set; }
		public string LabelDetail { get; set; }
		/// <summary>
		/// The completion kind's name, such as "Method".
		/// </summary>
		public string Kind { get; set; }
		/// <summary>
		/// Matched label ranges as [start, end) pairs.
		/// </summary>
		public int[][] Matches { get; set; }
	}

	public class PopupsDocs
	{
		public string Detail { get; set; }
		public string Documentation { get; set; }
	}

	public class PopupsSignature
	{
		public string Label { get; set; }
		/// <summary>
		/// The active parameter's offsets in Label.
		/// </summary>
		public int ParamStart { get; set; }
		public int ParamEnd { get; set; }
		public string Documentation { get; set; }
		public string ParamDocumentation { get; set; }
		public int ActiveSignature { get; set; }
		public int SignatureCount { get; set; }
	}

	/// <summary>
	/// The editor palette: CSS colours keyed by colour id, font size in CSS pixels and CSS font
	/// list.
	/// </summary>
	public class PopupsTheme
	{
		public Dictionary<string, string> Colors { get; set; }
		public double FontSize { get; set; }
		public string FontFamily { get; set; }
	}
}
