/*
 * Hosts an editor page inside a WebView and passes each setting call on to an EdProxy built over
 * the same view. The constructor creates the proxy, takes the platform handler, subscribes to the
 * loading events and then sets Url, which starts navigation. While the proxy is not loaded, each
 * loading event calls BeginEdAsync, which relays resizes to the editor and raises
 * EditorInitializing. A loaded event in that state calls SetLoaded and raises EditorInitialized.
 * Once loaded, main-frame navigations are cancelled so the editor page stays in place.
 */
using System;
using System.Threading.Tasks;
using Eto.Forms;
using Ed.Core;

namespace Ed.Eto
{
	public abstract class EdCommon<THandler> : WebView, IEdCommon
		where THandler : EdCommon<THandler>.IHandler
	{
		protected readonly THandler m_handler;
		protected readonly EdProxy m_ed;

		public event EventHandler<EventArgs> EditorInitializing;
		public event EventHandler<EventArgs> EditorInitialized;

		/// <summary>
		/// Creates the editor proxy over this WebView, takes the platform handler, follows the
		/// page's loading events and loads the editor page.
		/// </summary>
		protected EdCommon()
		{
			m_ed = new EdProxy(this);
			// The generic constraint expects the platform handler to implement this IHandler; if
			// it does not, the cast throws.
			m_handler = (THandler)Handler;
			// The handlers are attached before SetEditorUrl starts navigation, so the page's first
			// loading and loaded events reach them.
			DocumentLoading += OnEdLoading;
			DocumentLoaded += OnEdLoaded;
			SetEditorUrl();
		}

		public Task SetThemeAsync(bool isDark) =>
			m_ed.SetThemeAsync(isDark);
		public Task SetLanguageAsync(string language) =>
			m_ed.SetLanguageAsync(language);
		public Task SetReadOnlyAsync(bool state) =>
			m_ed.SetReadOnlyAsync(state);
		public Task SetWhitespacesAsync(bool state) =>
			m_ed.SetWhitespacesAsync(state);
		public Task SetLineNumbersAsync(bool state) =>
			m_ed.SetLineNumbersAsync(state);
		public Task SetGuidesAsync(bool state) =>
			m_ed.SetGuidesAsync(state);
		public Task SetFontFamilyAsync(string family) =>
			m_ed.SetFontFamilyAsync(family);
		public Task SetFontWeigthAsync(string weight) =>
			m_ed.SetFontWeigthAsync(weight);
		public Task SetFontSizeAsync(float size) =>
			m_ed.SetFontSizeAsync(size);
		public Task SetTabSizeAsync(int size) =>
			m_ed.SetTabSizeAsync(size);
		public Task SetRulersAsync(params int[] rulers) =>
			m_ed.SetRulersAsync(rulers);
		public Task SetMinimapAsync(bool state) =>
			m_ed.SetMinimapAsync(state);

		/// <summary>
		/// The handler call runs synchronously, and a completed task is returned to fit the async
		/// interface.
		/// </summary>
		public Task ShowDevTools()
		{
			m_handler.ShowDevTools();

			return Task.CompletedTask;
		}

		public Task SetFocus() =>
			m_ed.SetFocusAsync();

		protected virtual void OnEdLoading(object sender, WebViewLoadingEventArgs e)
		{
			// Only main-frame navigations are cancelled, so frames inside the loaded editor page
			// can still navigate.
			if (m_ed.IsLoaded && e.IsMainFrame)
			{
				e.Cancel = true;
			}

			if (!m_ed.IsLoaded)
			{
				BeginEdAsync();
			}
		}

		protected virtual void OnEdLoaded(object sender, WebViewLoadedEventArgs e)
		{
			if (!m_ed.IsLoaded)
			{
				// Exceptions from SetLoaded or from subscribers are swallowed, so the event
				// dispatch continues.
				try
				{
					m_ed.SetLoaded();

					EditorInitialized?.Invoke(this, EventArgs.Empty);
				}
				catch (Exception)
				{ }
			}
		}

		protected void BeginEdAsync()
		{
			// Each call attaches one more handler, which sends the control's current width and
			// height to the editor layout and ignores any failure.
			SizeChanged += async (s, ea) =>
			{
				try
				{
					await m_ed.LayoutAsync((int)Size.Width, (int)Size.Height);
				}
				catch (Exception)
				{ }
			};
			try
			{
				EditorInitializing?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception)
			{ }
		}

		#region IEdCommon

		bool IEdCommon.IsDisposed => IsDisposed;

		#endregion

		void SetEditorUrl()
		{
			// Assigning Url starts navigation to the editor page.
			Url = EdProxy.Source;
		}

		#region IHandler

		public new interface IHandler : WebView.IHandler
		{
			/// <summary>
			/// Occurs when the WebView content is ready to be accessed.
			/// </summary>
			event OnReadyHandler OnReady;

			bool IsReady { get; }

			void ShowDevTools();
		}

		#endregion
	}
}
