/*
 * Takes the caret rectangle, the work area and the size each popup wants, and returns rectangles
 * for them without touching any window. The signature is placed first, and the list then takes the
 * room left on its side of the caret. The docs go beside the list, or are stacked past its far end
 * when neither side has room. A size with no width or height means that popup is absent, and docs
 * are placed only when there is a list.
 */
using Eto.Drawing;

namespace Ed.Eto.Popups
{
    // Where the signature help, completion list and docs panel go. Pure geometry: everything is computed before any
    // window is moved.
    internal static class PopupLayout
    {
        public const float Gap = 2f;

        public static PopupPlacement Compute(
            RectangleF caret,
            float listX,
            RectangleF workArea,
            SizeF list,
            SizeF docs,
            SizeF signature,
            float minListHeight,
            bool preferSignatureBelow)
        {
            var placement = new PopupPlacement();
            var hasSignature = signature.Width > 0 && signature.Height > 0;
            var hasList = list.Width > 0 && list.Height > 0;
            var hasDocs = hasList && docs.Width > 0 && docs.Height > 0;
            var above = caret.Top - workArea.Top;
            var below = workArea.Bottom - caret.Bottom;

            // The signature takes what fits on its preferred side, and switches sides when the other has more room.
            var signatureHeight = System.Math.Min(signature.Height, System.Math.Max(above, below) - Gap);
            // When below is preferred, the signature goes above only if it does not fit below and
            // above is roomier; otherwise it goes above if it fits there or if above is at least
            // as roomy. With above 100, below 40 and a 50-high signature, preferring below gives
            // 52 > 40 and 100 > 40, so it goes above.
            var signatureAbove = preferSignatureBelow
                ? signature.Height + Gap > below && above > below
                : signature.Height + Gap <= above || above >= below;

            if (hasSignature)
            {
                var top = signatureAbove ? caret.Top - Gap - signatureHeight : caret.Bottom + Gap;
                placement.Signature = new RectangleF(
                    ClampX(listX, signature.Width, workArea),
                    top,
                    System.Math.Min(signature.Width, workArea.Width),
                    signatureHeight);
                placement.SignatureAbove = signatureAbove;
            }

            if (!hasList)
                return placement;

            // The list then takes whatever is left on its side, and opens the other way rather than being clipped.
            var reserveBelow = hasSignature && !signatureAbove ? signatureHeight + Gap : 0;
            var reserveAbove = hasSignature && signatureAbove ? signatureHeight + Gap : 0;
            // The room on each side is what remains after the gap to the caret and, on the
            // signature's side, the signature and its gap, so the list is stacked past the
            // signature rather than over it.
            var availableBelow = below - Gap - reserveBelow;
            var availableAbove = above - Gap - reserveAbove;
            // The list opens above only when it does not fit below and above is roomier: with 60
            // below, 200 above and a 180-high list, it opens above at full height.
            var listAbove = list.Height > availableBelow && availableAbove > availableBelow;
            var listHeight = System.Math.Min(list.Height, listAbove ? availableAbove : availableBelow);
            // At least a few rows, even where the room is smaller
            listHeight = System.Math.Max(listHeight, System.Math.Min(minListHeight, list.Height));

            var listTop = listAbove ? caret.Top - Gap - reserveAbove - listHeight : caret.Bottom + Gap + reserveBelow;
            var listWidth = System.Math.Min(list.Width, workArea.Width);
            var listRectangle = new RectangleF(ClampX(listX, listWidth, workArea), listTop, listWidth, listHeight);
            placement.List = listRectangle;
            placement.ListAbove = listAbove;

            if (!hasDocs)
                return placement;

            var docsWidth = System.Math.Min(docs.Width, workArea.Width);
            // The docs line up with the list's edge nearest the caret and grow away from it,
            // limited by the room between that edge and the work area's far side.
            var docsAvailable = listAbove ? listRectangle.Bottom - workArea.Top : workArea.Bottom - listRectangle.Top;
            var docsHeight = System.Math.Min(docs.Height, docsAvailable);
            var docsTop = listAbove ? listRectangle.Bottom - docsHeight : listRectangle.Top;

            if (listRectangle.Right + Gap + docsWidth <= workArea.Right)
                placement.Docs = new RectangleF(listRectangle.Right + Gap, docsTop, docsWidth, docsHeight);
            else if (listRectangle.Left - Gap - docsWidth >= workArea.Left)
                placement.Docs = new RectangleF(listRectangle.Left - Gap - docsWidth, docsTop, docsWidth, docsHeight);
            else
            {
                // No room beside the list: stack it beyond the list's end away from the caret
                var stackedAvailable = listAbove ? listRectangle.Top - Gap - workArea.Top : workArea.Bottom - (listRectangle.Bottom + Gap);
                var stackedHeight = System.Math.Min(docs.Height, stackedAvailable);
                // Where no room is left past the list, Docs stays unset and the docs are not
                // placed.
                if (stackedHeight > 0)
                {
                    var stackedTop = listAbove ? listRectangle.Top - Gap - stackedHeight : listRectangle.Bottom + Gap;
                    placement.Docs = new RectangleF(ClampX(listRectangle.Left, docsWidth, workArea), stackedTop, docsWidth, stackedHeight);
                }
            }

            return placement;
        }

        /// <summary>
        /// Moves x left until the width fits inside the right edge, then lets the left edge win;
        /// with a work area from 0 to 800, x 700 and width 200 give 600.
        /// </summary>
        private static float ClampX(float x, float width, RectangleF workArea)
        {
            if (x + width > workArea.Right)
                x = workArea.Right - width;
            if (x < workArea.Left)
                x = workArea.Left;
            return x;
        }
    }
}
