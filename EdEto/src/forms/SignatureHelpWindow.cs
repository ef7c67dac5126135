/*
 * A borderless floating window that holds the signature-help items, the active signature and the
 * active parameter, and hands them to its drawable through getSigData whenever the drawable
 * paints. It also stores the cursor position supplied with the items, which
 * PositionWhenSigHelpProvided returns. Closing sets FormHasBeenClosed and then invokes the
 * callback passed in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ed.Common;
using Eto.Drawing;
using Eto.Forms;

namespace Ed.Eto.forms
{
    internal class SignatureHelpWindow : FloatingForm
    {
        public bool FormHasBeenClosed = false;
        private SignatureHelpDrawable sigHelpDw;
        private (int lastCursorTextX, int lastCursorTextY) sigHelpProvidedPosition;
        private int activeSignature;
        private int activeParameterIndex = 0;
        private ObservableCollection<SignatureHelpItem> signatureHelpItems;
        public bool HasSignatureHelpItems => signatureHelpItems != null && signatureHelpItems.Count > 0;

        public SignatureHelpWindow(Action callWhenClosing)
        {
            signatureHelpItems = new ObservableCollection<SignatureHelpItem>();
            Init(callWhenClosing);
        }

        public void SetWindowLocation(int x, int y)
        {
            this.Location = new Point(x, y);
        }

        public void SetSignatureHelpItems(IList<SignatureHelpItem> signatureHelpItems, (int lastCursorTextX, int lastCursorTextY) sigHelpProvidedPosition)
        {
            // The position is reset to default (0, 0) first, so it is kept only when the incoming
            // list has items.
            this.sigHelpProvidedPosition = default;
            this.signatureHelpItems.Clear();
            if (signatureHelpItems != null && signatureHelpItems.Count > 0)
            {
                this.sigHelpProvidedPosition = sigHelpProvidedPosition;
                foreach (var item in signatureHelpItems)
                {
                    this.signatureHelpItems.Add(item);
                }
            }

            // Only a non-empty list resets both indices to 0 and repaints. An empty list leaves
            // the old indices in place and does not invalidate.
            if (this.signatureHelpItems.Count > 0)
            {
                activeSignature = 0;
                activeParameterIndex = 0;
                Redraw();
            }
        }

        /// <summary>
        /// Steps forward with wraparound but does not call Redraw, so the change appears at the
        /// next repaint.
        /// </summary>
        public void NextSignature()
        {
            if (signatureHelpItems.Count > 0)
            {
                // With three items, index 2 wraps to 0.
                activeSignature = activeSignature == signatureHelpItems.Count - 1 ? 0 : activeSignature + 1;
            }
        }

        public void PreviousSignature()
        {
            if (signatureHelpItems.Count > 0)
            {
                // Index 0 wraps to the last index, e.g. 2 of three.
                activeSignature = activeSignature == 0 ? signatureHelpItems.Count - 1 : activeSignature - 1;
            }
        }

        public int ActiveSignature => activeSignature;

        public int ActiveParameterIndex
        {
            set
            {
                // No range check is made here. The drawable clamps the index for its documentation
                // row, but in the parameter list it bolds only an exact match.
                activeParameterIndex = value;
                Redraw();
            }
            get => activeParameterIndex;
        }

        public (int lastCursorTextX, int lastCursorTextY) PositionWhenSigHelpProvided()
        {
            return sigHelpProvidedPosition;
        }

        /// <summary>
        /// The properties are read at call time, so each paint sees the current items and indices.
        /// </summary>
        private (ObservableCollection<SignatureHelpItem>, int, int) getSigData() => (SignatureHelpItems, ActiveSignature, ActiveParameterIndex);

        private void SetClientSize(int width, int height) => ClientSize = new Size(width, height);

        private void Init(Action callWhenClosing)
        {
            sigHelpDw = new SignatureHelpDrawable(
                getSigData,
                SetClientSize
            );
            // The window's client size is set after the drawable is built, and the drawable sets
            // its own initial size of 100 by 20.
            this.ClientSize = new Size(600, 200);
            this.WindowStyle = WindowStyle.None;
            this.ShowActivated = false;
            this.Content = new TableLayout
            {
                Rows =
                {
                    sigHelpDw
                }
            };
            this.Closing += (s, e) =>
            {
                this.FormHasBeenClosed = true;
                callWhenClosing?.Invoke();
            };
        }

        private void Redraw()
        {
            sigHelpDw?.Invalidate();
        }

        public ObservableCollection<SignatureHelpItem> SignatureHelpItems => signatureHelpItems;
    }
}
