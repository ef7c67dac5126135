// Stand-in for a platform's native WebView handler of EdEto's editor controls: it shows nothing,
// records the URL and the scripts it is asked to run, raises the loading events and answers
// OnReady, IsReady and ShowDevTools.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ed.Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Stub
{
	public class WebViewHandler : WidgetHandler<WebView>, EdDiff.IHandler
	{
		Uri m_url;
		Size m_size;

		new WebView.ICallback Callback => (WebView.ICallback)base.Callback;

		/// <summary>
		/// The scripts run on the page, in order.
		/// </summary>
		public List<string> Scripts { get; } = new();

		public bool DevToolsShown { get; private set; }

		/// <summary>
		/// Starts loading: raises DocumentLoading for the main frame and keeps the URL unless a
		/// subscriber cancels. FinishLoading ends the load.
		/// </summary>
		public Uri Url
		{
			get => m_url;
			set
			{
				var e = new WebViewLoadingEventArgs(value, true);
				Callback.OnDocumentLoading(Widget, e);
				if (!e.Cancel)
				{
					m_url = value;
				}
			}
		}

		/// <summary>
		/// The page has loaded: raises DocumentLoaded, then OnReady.
		/// </summary>
		public void FinishLoading()
		{
			Callback.OnDocumentLoaded(Widget, new WebViewLoadedEventArgs(m_url));
			IsReady = true;
			OnReady?.Invoke();
		}

		public event OnReadyHandler OnReady;
		public bool IsReady { get; private set; }
		public void ShowDevTools() => DevToolsShown = true;

		public string ExecuteScript(string script)
		{
			Scripts.Add(script);
			return null;
		}
		public Task<string> ExecuteScriptAsync(string script) => Task.FromResult(ExecuteScript(script));

		public override void AttachEvent(string id) { }

		public Size Size
		{
			get => m_size;
			set
			{
				m_size = value;
				Callback.OnSizeChanged(Widget, EventArgs.Empty);
			}
		}
		public int Width { get => m_size.Width; set => Size = new Size(value, m_size.Height); }
		public int Height { get => m_size.Height; set => Size = new Size(m_size.Width, value); }

		public void GoBack() { }
		public void GoForward() { }
		public void LoadHtml(string html, Uri baseUri) { }
		public void Reload() { }
		public void ShowPrintDialog() { }
		public void Stop() { }
		public bool BrowserContextMenuEnabled { get; set; }
		public bool CanGoBack => false;
		public bool CanGoForward => false;
		public string DocumentTitle => null;

		public ContextMenu ContextMenu { get; set; }
		public bool AllowDrop { get; set; }
		public Color BackgroundColor { get; set; }
		public Cursor Cursor { get; set; }
		public bool Enabled { get; set; } = true;
		public bool HasFocus => false;
		public bool IsMouseCaptured => false;
		public Point Location => Point.Empty;
		public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
		public int TabIndex { get; set; }
		public bool TabStop { get; set; }
		public string ToolTip { get; set; }
		public bool Visible { get; set; } = true;
		public IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
		public void AddGesture(Gesture item) { }
		public bool CaptureMouse() => false;
		public void ClearGestures() { }
		public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
		public void Focus() { }
		public Window GetNativeParentWindow() => null;
		public SizeF GetPreferredSize(SizeF availableSize) => m_size;
		public void Invalidate(bool invalidateChildren) { }
		public void Invalidate(Rectangle rect, bool invalidateChildren) { }
		public void MapPlatformCommand(string systemCommand, Command command) { }
		public void OnLoad(EventArgs e) { }
		public void OnLoadComplete(EventArgs e) { }
		public void OnPreLoad(EventArgs e) { }
		public void OnUnLoad(EventArgs e) { }
		public PointF PointFromScreen(PointF point) => point;
		public PointF PointToScreen(PointF point) => point;
		public void ReleaseMouseCapture() { }
		public void RemoveGesture(Gesture item) { }
		public void ResumeLayout() { }
		public void SetParent(Container oldParent, Container newParent) { }
		public void SuspendLayout() { }
		public void UpdateLayout() { }
	}
}
