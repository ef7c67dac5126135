/*
 * Paints one signature-help entry on each repaint, pulling the item list, the active item index
 * and the current parameter index from the function given to the constructor. The first row shows
 * an "(n of m)" counter, the method name and the comma-separated parameters, with the current
 * parameter in bold. The second row shows the item's description. The third row shows the shown
 * parameter's name in bold, followed by its documentation.
 */
using System;
using System.Collections.ObjectModel;
using Ed.Common;
using Eto.Drawing;
using Eto.Forms;

namespace Ed.Eto.forms
{
    internal class SignatureHelpDrawable : Drawable
    {
        private Func<(ObservableCollection<SignatureHelpItem> signatureHelpItems, int activeSignatureHelpItem, int currentParameterIndex)> getSigDataFunc;
        private Action<int, int> setClientSize;

        public SignatureHelpDrawable(Func<(ObservableCollection<SignatureHelpItem> signatureHelpItems, int activeSignatureHelpItem, int currentParameterIndex)> getSigDataFunc, Action<int, int> setClientSize)
        {
            this.getSigDataFunc = getSigDataFunc;
            ClientSize = new Size(100, 20);
            this.setClientSize = setClientSize;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var sigHelpNormalFont = new Font(SystemFont.Default, 12);
            var sigHelpBoldFont = new Font(sigHelpNormalFont.Family, 12, FontStyle.Bold);
            var closeParenText = new FormattedText()
            {
                Font = sigHelpNormalFont,
                Text = ") "
            };
            var textY = 2f;
            var signatureHelpData = getSigDataFunc();
            var signatureHelpItems = signatureHelpData.signatureHelpItems;
            var activeSignatureHelpItem = signatureHelpData.activeSignatureHelpItem;
            var currentParameterIndex = signatureHelpData.currentParameterIndex;
            // The list is indexed directly, so the caller must supply a non-empty list and an
            // active index inside it.
            var helpItem = signatureHelpItems[activeSignatureHelpItem];
            // With the second of three items active, this reads "(2 of 3) ".
            var helpItemIndicator = $"({activeSignatureHelpItem + 1} of {signatureHelpItems.Count}) ";
            // The method name is the label up to its first '(': "Foo(int a)" gives "Foo", and the
            // paren is appended again below. The label must therefore contain '('.
            var methodName = helpItem.label.Substring(0, helpItem.label.IndexOf("("));
            var methodText = new FormattedText()
            {
                Font = sigHelpNormalFont,
                Text = helpItemIndicator + methodName + "("
            };
            var descriptionText = new FormattedText()
            {
                Font = sigHelpNormalFont,
                Text = helpItem.description
            };
            var textX = 2f;
            e.Graphics.DrawText(methodText, new PointF(textX, textY));
            textX += methodText.Measure().Width;
            var paramIndex = 0;
            // Each parameter is drawn as its own text, so only the one at currentParameterIndex
            // uses the bold font. Every parameter after the first is prefixed with ", ".
            foreach (var param in helpItem.parameters)
            {
                var parameterText = new FormattedText()
                {
                    Font = paramIndex == currentParameterIndex ? sigHelpBoldFont : sigHelpNormalFont,
                    Text = (paramIndex == 0 ? "" : ", ") + param.label
                };
                e.Graphics.DrawText(parameterText, new PointF(textX, textY));
                textX += parameterText.Measure().Width;
                paramIndex++;
            }
            e.Graphics.DrawText(closeParenText, new PointF(textX, textY));
            textX = 2f;
            // Each following row sits one first-row text height plus 2 below the previous one,
            // reusing methodText's measurement.
            textY += methodText.Measure().Height + 2f;
            e.Graphics.DrawText(descriptionText, new PointF(textX, textY));
            textY += methodText.Measure().Height + 2f;
            if (helpItem.parameters.Count > 0)
            {
                // Turns a label such as "int count" into "count". A label with exactly two
                // space-separated parts gives the second part, and anything else gives the first.
                // So "count" stays "count", and "ref int count" gives "ref".
                Func<string, string> labelConversionFunction = (lbl) =>
                {
                    var parts = lbl.Split(' ');
                    return parts.Length != 2 ? parts[0] : parts[1];
                };
                // Clamps the index so that one past the end still shows the last parameter. For
                // example, index 4 with three parameters shows index 2, while the first row bolds
                // no parameter in that case.
                var shownParameterIndex = Math.Min(currentParameterIndex, helpItem.parameters.Count - 1);
                var activeParameterText = new FormattedText()
                {
                    Font = sigHelpBoldFont,
                    Text = labelConversionFunction(helpItem.parameters[shownParameterIndex].label)
                };
                e.Graphics.DrawText(activeParameterText, new PointF(textX, textY));
                // The documentation starts right where the bold name ends, on the same row and
                // with no gap.
                textX += activeParameterText.Measure().Width;
                Func<string, string> docConversionFunction = (doc) => doc;
                var activeParameterDocText = new FormattedText()
                {
                    Font = sigHelpNormalFont,
                    Text = docConversionFunction(helpItem.parameters[shownParameterIndex].documentation)
                };
                e.Graphics.DrawText(activeParameterDocText, new PointF(textX, textY));
            }
        }
    }
}
