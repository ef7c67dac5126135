// Starts the stand-in Eto platform, creates an EdDiff for two texts, switches it to side by side,
// steps to the next difference and prints what the page was asked, in order.
using System;
using Ed.Eto;
using Eto;
using Eto.Stub;

Platform.Initialize(new StubPlatform());
var diff = new EdDiff("csharp", "int a = 1;\nint b = 2;\n", "int a = 1;\nint b = 3;\n");
_ = diff.SetSideBySide(true);
_ = diff.NextDiffAsync();

var page = (WebViewHandler)diff.Handler;
page.FinishLoading();
Console.WriteLine("page: " + page.Url);
foreach (var script in page.Scripts)
{
	Console.WriteLine(script);
}
