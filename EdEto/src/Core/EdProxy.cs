/*
 * Turns C# calls into JavaScript calls on the editor page hosted in a WebView. Each public method
 * passes a page function name and its arguments to Run, which builds the call text and either runs
 * it at once or parks it in m_queue until SetLoaded. IsLoaded and m_queue are the shared state.
 * The host must call SetLoaded once the page is ready, or queued calls never run and their tasks
 * never complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Eto.Forms;

namespace Ed.Core
{
	/// <summary>
	/// Runs the functions of the editor page in a WebView. Calls made before the page has loaded
	/// are queued and sent in order by SetLoaded.
	/// </summary>
	public class EdProxy
	{
		/// <summary>
		/// The editor page shipped beside the library, in its page folder.
		/// </summary>
		public static Uri Source { get; } = new Uri(new Uri(typeof(EdProxy).Assembly.CodeBase), "page/index.html");

		readonly WebView m_view;
		/// <summary>
		/// Each pending script is paired with the completion source whose task Run already handed
		/// to the caller.
		/// </summary>
		readonly Queue<(string script, TaskCompletionSource<string> sent)> m_queue = new();

		public EdProxy(WebView view)
		{
			m_view = view;
		}

		public bool IsLoaded { get; private set; }

		public void SetLoaded()
		{
			IsLoaded = true;
			// Dequeues in FIFO order, so the page runs calls in the order callers made them.
			while (m_queue.Count > 0)
			{
				var (script, sent) = m_queue.Dequeue();
				Forward(m_view.ExecuteScriptAsync(script), sent);
			}
		}

		public Task CreateDiffEditor() => Run("createDiffEditor");
		public Task SetThemeAsync(bool isDark) => Run("setTheme", isDark);
		public Task SetLanguageAsync(string language) => Run("setLanguage", language);
		public Task SetReadOnlyAsync(bool state) => Run("setReadOnly", state);
		public Task SetWhitespacesAsync(bool state) => Run("setWhitespaces", state);
		public Task SetLineNumbersAsync(bool state) => Run("setLineNumbers", state);
		public Task SetGuidesAsync(bool state) => Run("setGuides", state);
		public Task SetFontFamilyAsync(string family) => Run("setFontFamily", family);
		public Task SetFontWeigthAsync(string weight) => Run("setFontWeight", weight);
		public Task SetFontSizeAsync(float size) => Run("setFontSize", size);
		public Task SetTabSizeAsync(int size) => Run("setTabSize", size);
		public Task SetRulersAsync(int[] rulers) => Run("setRulers", rulers);
		public Task SetMinimapAsync(bool state) => Run("setMinimap", state);
		public Task SetFocusAsync() => Run("setFocus");
		public Task LayoutAsync(int width, int height) => Run("layout", width, height);
		public Task SetSideBySide(bool state) => Run("setSideBySide", state);
		public Task SetOldTextAsync(string text) => Run("setOldText", text);
		public Task SetNewTextAsync(string text) => Run("setNewText", text);
		public Task PrevDiffAsync() => Run("prevDiff");
		public Task NextDiffAsync() => Run("nextDiff");

		/// <summary>
		/// Calls the page function with its arguments written as JSON.
		/// </summary>
		Task Run(string function, params object[] args)
		{
			// Each argument is serialized on its own; LayoutAsync(800, 600) gives layout(800,600),
			// and a string argument arrives quoted and escaped.
			var script = function + "(" + string.Join(",", args.Select(a => JsonSerializer.Serialize(a))) + ")";
			if (IsLoaded)
			{
				return m_view.ExecuteScriptAsync(script);
			}
			var sent = new TaskCompletionSource<string>();
			m_queue.Enqueue((script, sent));

			return sent.Task;
		}

		/// <summary>
		/// Not awaited by SetLoaded; a failed script faults the caller's task through SetException.
		/// </summary>
		static async void Forward(Task<string> run, TaskCompletionSource<string> sent)
		{
			try
			{
				sent.SetResult(await run);
			}
			catch (Exception e)
			{
				sent.SetException(e);
			}
		}
	}
}
