/*
 * Builds a diff-editor control. Every constructor ends in the options constructor, which asks the
 * proxy to create a diff editor. It then applies the language, the old text and the new text from
 * the options, each only when it is non-null. The font, tab, read-only and dark settings in the
 * options are not read here.
 */
using System.Threading.Tasks;
using Eto;
using Eto.Forms;
using Ed.Core;

namespace Ed.Eto
{
	[Handler(typeof(IHandler))]
	public class EdDiff : EdCommon<EdDiff.IHandler>, IEdDiff
	{
		/// <summary>
		/// A default options object leaves all three values null, so only the diff editor is
		/// created.
		/// </summary>
		public EdDiff() : this(new()) { }

		/// <param name="languageId">Language id to be used for old and new texts.</param>
		public EdDiff(string languageId, string oldText, string newText) : this(new(languageId, oldText, newText)) { }

		public EdDiff(EdDiffOptions options)
		{
			var ed = m_ed;
			ed.CreateDiffEditor();
			var lang = options.LanguageId;
			if (null != lang)
			{
				// These tasks are started in order but not awaited, so the constructor returns
				// before they finish.
				SetLanguageAsync(lang);
			}
			var oldTxt = options.OldText;
			if (null != oldTxt)
			{
				SetOldTextAsync(oldTxt);
			}
			var newTxt = options.NewText;
			if (null != newTxt)
			{
				SetNewTextAsync(newTxt);
			}
		}

		public Task SetSideBySide(bool state) =>
			m_ed.SetSideBySide(state);
		public Task SetOldTextAsync(string text) =>
			m_ed.SetOldTextAsync(text);
		public Task SetNewTextAsync(string text) =>
			m_ed.SetNewTextAsync(text);
		public Task PrevDiffAsync() =>
			m_ed.PrevDiffAsync();
		public Task NextDiffAsync() =>
			m_ed.NextDiffAsync();

		#region IEdCommon

		bool IEdCommon.IsDisposed => IsDisposed;

		#endregion

		public new interface IHandler : EdCommon<IHandler>.IHandler { }
	}
}
