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
        private Action<int, int> sch;

        public SignatureHelpDrawable(Func<(ObservableCollection<SignatureHelpItem> signatureHelpItems, int activeSignatureHelpItem, int currentParameterIndex)> getSigDataFunc, Action<int, int> sch)
        {
            this.getSigDataFunc = getSigDataFunc;
            ClientSize = new Size(100, 20);
            this.sch = sch;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The fonts and texts are built anew on every paint.
            var sigHelpNormalFont = new Font(SystemFont.Default, 12);
            var sigHelpBoldFont = new Font(sigHelpNormalFont.Family, 12, FontStyle.Bold);
            var fcb = new FormattedText()
            {
                Font = sigHelpNormalFont,
                Text = ") "
            };
            var textY = 2f;
            var signatureHelpData = getSigDataFunc();
            var signatureHelpItems = signatureHelpData.signatureHelpItems;
            var activeSignatureHelpItem = signatureHelpData.activeSignatureHelpItem;
            var currentParameterIndex = signatureHelpData.currentParameterIndex;
            // Throws when the list is empty or the index is out of range; callers paint only with
            // items present.
            var helpItem = signatureHelpItems[activeSignatureHelpItem];
            var helpItemIndicator = $"({activeSignatureHelpItem + 1} of {signatureHelpItems.Count}) ";
            // The label must contain an open paren; IndexOf returning -1 would make Substring
            // throw.
            var methodName = helpItem.label.Substring(0, helpItem.label.IndexOf("("));
            var ml = new FormattedText()
            {
                Font = sigHelpNormalFont,
                Text = helpItemIndicator + methodName + "("
            };
            var de = new FormattedText()
            {
                Font = sigHelpNormalFont,
                Text = helpItem.description
            };
            var textX = 2f;
            e.Graphics.DrawText(ml, new PointF(textX, textY));
            textX += ml.Measure().Width;
            var paramIndex = 0;
            // Parameters are drawn one by one so the current one alone is bold; a comma and space
            // go before every one except the first.
            foreach (var param in helpItem.parameters)
            {
                var ft = new FormattedText()
                {
                    Font = paramIndex == currentParameterIndex ? sigHelpBoldFont : sigHelpNormalFont,
                    Text = (paramIndex == 0 ? "" : ", ") + param.label
                };
                e.Graphics.DrawText(ft, new PointF(textX, textY));
                textX += ft.Measure().Width;
                paramIndex++;
            }
            e.Graphics.DrawText(fcb, new PointF(textX, textY));
            textX = 2f;
            textY += ml.Measure().Height + 2f;
            e.Graphics.DrawText(de, new PointF(textX, textY));
            textY += ml.Measure().Height + 2f;
            if (helpItem.parameters.Count > 0)
            {
                Func<string, string> labelConversionFunction = (lbl) =>
                {
                    var parts = lbl.Split(' ');
                    // A two-word label such as "int count" shows only its second word, the name;
                    // other labels show their first word.
                    return parts.Length != 2 ? parts[0] : parts[1];
                };
                // Clamped so a cursor past the last parameter still shows the last one.
                var cpi = Math.Min(currentParameterIndex, helpItem.parameters.Count - 1);
                var fte = new FormattedText()
                {
                    Font = sigHelpBoldFont,
                    Text = labelConversionFunction(helpItem.parameters[cpi].label)
                };
                e.Graphics.DrawText(fte, new PointF(textX, textY));
                textX += fte.Measure().Width;
                Func<string, string> docConversionFunction = (doc) => doc;
                var fed = new FormattedText()
                {
                    Font = sigHelpNormalFont,
                    Text = docConversionFunction(helpItem.parameters[cpi].documentation)
                };
                e.Graphics.DrawText(fed, new PointF(textX, textY));
            }
        }
    }
}
