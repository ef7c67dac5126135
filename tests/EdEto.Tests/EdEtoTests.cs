/*
 * Checks that an EdDiff control built on the stub Eto platform drives its page only through script
 * calls. Calls made before the page loads are held and then sent in order once loading finishes.
 * Later calls go straight through, with their arguments written as JavaScript literals. A loaded
 * editor refuses any further navigation, and diagnostic severities round-trip as lower-case JSON
 * strings.
 */
using System;
using System.Text.Json;
using Ed.Core;
using Ed.Eto;
using Eto;
using Eto.Drawing;
using Eto.Stub;
using Xunit;

namespace EdEto.Tests
{
	public class EdEtoTests
	{
		/// <summary>
		/// The static constructor runs before any test, so each EdDiff's Handler is the stub
		/// WebViewHandler whose Url, Scripts and FinishLoading the tests use.
		/// </summary>
		static EdEtoTests() => Platform.Initialize(new StubPlatform());

		static (EdDiff diff, WebViewHandler page) Create()
		{
			var diff = new EdDiff("csharp", "a = 1", "a = 2");
			// The constructor's language and both texts become the first queued calls after
			// createDiffEditor(), as the first test shows.
			return (diff, (WebViewHandler)diff.Handler);
		}

		[Fact]
		public void CallsMadeBeforeLoadAreQueuedAndSentInOrder()
		{
			var (diff, page) = Create();
			var step = diff.NextDiffAsync();

			Assert.Equal(EdProxy.Source, page.Url);
			Assert.Empty(page.Scripts);
			Assert.False(step.IsCompleted);

			page.FinishLoading();

			// The expected order is creation, then the constructor arguments, then the call made
			// before loading, whose task completes only once its script has been sent.
			Assert.Equal(new[] { "createDiffEditor()", "setLanguage(\"csharp\")", "setOldText(\"a = 1\")", "setNewText(\"a = 2\")", "nextDiff()" }, page.Scripts);
			Assert.True(step.IsCompleted);
		}

		[Fact]
		public void SettingsAndStepsReachThePageWithTheirArguments()
		{
			var (diff, page) = Create();
			page.FinishLoading();
			// Clearing drops the start-up calls, so the list holds only the calls made below.
			page.Scripts.Clear();

			diff.SetThemeAsync(true);
			diff.SetLanguageAsync("python");
			diff.SetReadOnlyAsync(true);
			diff.SetWhitespacesAsync(false);
			diff.SetLineNumbersAsync(false);
			diff.SetGuidesAsync(true);
			diff.SetFontFamilyAsync("Consolas");
			diff.SetFontWeigthAsync("bold");
			diff.SetFontSizeAsync(12.5f);
			diff.SetTabSizeAsync(2);
			diff.SetRulersAsync(80, 120);
			diff.SetMinimapAsync(false);
			diff.SetFocus();
			diff.SetSideBySide(false);
			diff.SetOldTextAsync("x\n\"y\"");
			diff.SetNewTextAsync("z");
			diff.PrevDiffAsync();
			diff.NextDiffAsync();
			diff.Size = new Size(300, 200);
			diff.ShowDevTools();

			Assert.Equal(new[]
			{
				"setTheme(true)", "setLanguage(\"python\")", "setReadOnly(true)", "setWhitespaces(false)", "setLineNumbers(false)",
				"setGuides(true)", "setFontFamily(\"Consolas\")", "setFontWeight(\"bold\")", "setFontSize(12.5)", "setTabSize(2)",
				"setRulers([80,120])", "setMinimap(false)", "setFocus()", "setSideBySide(false)", "setOldText(\"x\\n\\u0022y\\u0022\")",
				"setNewText(\"z\")", "prevDiff()", "nextDiff()", "layout(300,200)",
			}, page.Scripts);
			Assert.True(page.DevToolsShown);
		}

		[Fact]
		public void LoadedEditorCancelsFurtherNavigation()
		{
			var (diff, page) = Create();
			var initialized = 0;
			diff.EditorInitialized += (s, e) => initialized++;
			page.FinishLoading();

			// The second load must not navigate: Url stays on the proxy source and
			// EditorInitialized counts only the first load.
			diff.Url = new Uri("https://example.org/");
			page.FinishLoading();

			Assert.Equal(EdProxy.Source, page.Url);
			Assert.Equal(1, initialized);
		}

		[Fact]
		public void DiagnosticSeverityIsLowerCaseJson()
		{
			Assert.Equal("\"warning\"", JsonSerializer.Serialize(DiagnosticSeverity.Warning));
			Assert.Equal(DiagnosticSeverity.Hint, JsonSerializer.Deserialize<DiagnosticSeverity>("\"hint\""));
			// A name outside the enum throws instead of falling back to a default.
			Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<DiagnosticSeverity>("\"fatal\""));
		}
	}
}
