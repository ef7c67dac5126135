/*
 * Holds the settings for a diff editor. The three-argument constructor turns null into an empty
 * string, so texts given through it are never null and EdDiff applies them. The parameterless
 * constructor leaves all three null. Each setter changes this instance and returns it, so calls
 * can be chained.
 */
namespace Ed.Eto
{
	public class EdDiffOptions
	{
		public string LanguageId { get; }
		public string OldText { get; }
		public string NewText { get; }

		public string FontFamily { get; protected set; }
		public string FontWeight { get; protected set; }
		public float? FontSize { get; protected set; }
		/// <summary>
		/// These defaults apply until a setter changes them: tab size 4, with the tab-indent,
		/// read-only and dark flags set to false.
		/// </summary>
		public int? TabSize { get; protected set; } = 4;
		public bool? TabIndents { get; protected set; } = false;
		public bool? ReadOnly { get; protected set; } = false;
		public bool? DarkMode { get; protected set; } = false;

		public EdDiffOptions() { }

		public EdDiffOptions(
			string languageId,
			string oldText,
			string newText)
		{
			LanguageId = languageId ?? string.Empty;
			OldText = oldText ?? string.Empty;
			NewText = newText ?? string.Empty;
		}

		/// <summary>
		/// If weight is omitted, FontWeight is set to null, which clears any earlier value.
		/// </summary>
		public EdDiffOptions SetFont(string family, float size, string weight = null)
		{
			FontFamily = family;
			FontWeight = weight;
			FontSize = size;

			return this;
		}
		public EdDiffOptions SetTabIndents()
		{
			TabIndents = true;

			return this;
		}
		/// <summary>
		/// The indent size is stored in TabSize.
		/// </summary>
		public EdDiffOptions SetIndentSize(int size)
		{
			TabSize = size;

			return this;
		}
		public EdDiffOptions SetReadOnly()
		{
			ReadOnly = true;

			return this;
		}
		public EdDiffOptions SetDarkMode()
		{
			DarkMode = true;

			return this;
		}
	}
}
