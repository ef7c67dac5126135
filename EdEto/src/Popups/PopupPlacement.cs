using Eto.Drawing;

namespace Ed.Eto.Popups
{
    // Where PopupLayout puts each popup; an empty rectangle means the popup is hidden.
    internal sealed class PopupPlacement
    {
        public RectangleF List { get; set; }
        public RectangleF Docs { get; set; }
        public RectangleF Signature { get; set; }
        public bool ListAbove { get; set; }
        public bool SignatureAbove { get; set; }
    }
}
