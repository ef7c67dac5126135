// Stand-in for an Eto.Forms platform (such as Eto.Wpf or Eto.Gtk): registers plain handlers for
// the controls EdEto creates, so they can be created without a desktop.
using Ed.Eto;

namespace Eto.Stub
{
	public class StubPlatform : Platform
	{
		public override string ID => "Stub";

		public StubPlatform()
		{
			Add<EdDiff.IHandler>(() => new WebViewHandler());
		}
	}
}
