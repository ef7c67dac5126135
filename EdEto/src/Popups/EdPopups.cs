/*
 * Shows a completion list, a docs panel and a signature-help panel as floating forms placed beside
 * the caret of a hosted control. Update accepts a PopupsMessage, drops stale ones by sequence
 * number, caches the theme and item array, stores the message as current state, lays out and
 * records timings. Layout turns caret coordinates into screen coordinates, measures the views,
 * asks PopupLayout.Compute for three rectangles, and then shows, moves or hides each form. It
 * subscribes to the owner window's move, resize, state and show events to lay out again, and hides
 * everything when that window closes. Clicks in the views go to the select and cycleSignature
 * delegates without being awaited.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Ed.Core.Models;

namespace Ed.Eto.Popups
{
    internal sealed class EdPopups : IDisposable
    {
        private readonly CompletionListView m_list = new CompletionListView();
        private readonly DocsView m_docs = new DocsView();
        private readonly SignatureView m_signature = new SignatureView();
        private readonly Control m_control;
        private readonly Func<int, Task> m_select;
        private readonly Func<int, Task> m_cycleSignature;

        /// <summary>
        /// Each form is created on the first non-empty rectangle for it and is closed only in
        /// Dispose. In between it is just concealed.
        /// </summary>
        private PopupForm? m_listForm;
        private PopupForm? m_docsForm;
        private PopupForm? m_signatureForm;

        /// <summary>
        /// Items survive across messages. Version -1 means none has been received yet, and the list
        /// is shown only while a message's ListVersion equals the version of the stored items.
        /// </summary>
        private PopupsSuggestItem[] m_items = Array.Empty<PopupsSuggestItem>();
        private int m_itemsVersion = -1;

        /// <summary>
        /// Holds the last accepted message. m_seq starts at 0, so only messages with Seq above 0
        /// are accepted.
        /// </summary>
        private PopupsMessage? m_state;
        private long m_seq;

        private PopupsTheme? m_themeModel;
        /// <summary>
        /// Built on demand from m_themeModel and disposed when a new theme arrives.
        /// </summary>
        private PopupTheme? m_theme;

        private Window? m_owner;
        private bool m_disposed;

        public EdPopups(Control control, Func<int, Task> select, Func<int, Task> cycleSignature)
        {
            m_control = control;
            m_select = select;
            m_cycleSignature = cycleSignature;

            // The returned Task is discarded, so the click handler does not wait for the selection
            // to finish.
            m_list.ItemClicked += index => { _ = m_select(index); };
            m_signature.OverloadClicked += delta => { _ = m_cycleSignature(delta); };
            m_signature.DocsClicked += ToggleSignatureDocs;
        }

        private void ToggleSignatureDocs()
        {
            // This is a global toggle; laying out again at once re-measures the signature with the
            // new ShowDocs value.
            Ed.NativePopupsSignatureDocs = !Ed.NativePopupsSignatureDocs;
            Layout();
        }

        public void Update(PopupsMessage message)
        {
            // After Seq 5 has been accepted, messages with Seq 5 or 4 are ignored and 6 is taken.
            if (m_disposed || message.Seq <= m_seq)
            {
                return;
            }
            m_seq = message.Seq;
            // Timings are recorded only for messages that carry a caret.
            bool needsLayout = message.Caret != null;
            if (needsLayout && message.Time > 0)
            {
                PopupStatistics.AddBridge(PopupStatistics.Now - message.Time);
            }
            if (message.Theme is { } theme)
            {
                m_themeModel = theme;
                // The old theme is disposed now, and the new one is built on the next Layout.
                m_theme?.Dispose();
                m_theme = null;
            }
            // A message whose Suggest lacks Items keeps the previous array and version, so the
            // list shows only if its ListVersion still matches.
            if (message.Suggest is { Items: { } items } suggest)
            {
                m_items = items;
                m_itemsVersion = suggest.ListVersion;
            }
            m_state = message;
            var stopwatch = Stopwatch.StartNew();
            Layout();
            stopwatch.Stop();
            if (needsLayout)
            {
                PopupStatistics.AddLayout(stopwatch.Elapsed.TotalMilliseconds);
                if (message.KeyTime > 0)
                {
                    PopupStatistics.AddKeyToUpdate(PopupStatistics.Now - message.KeyTime);
                }
            }
        }

        public bool IsShowing => m_listForm?.Visible == true || m_docsForm?.Visible == true || m_signatureForm?.Visible == true;

        public void HideAll()
        {
            m_listForm?.Conceal();
            m_docsForm?.Conceal();
            m_signatureForm?.Conceal();
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            DetachOwner();
            m_listForm?.Close();
            m_docsForm?.Close();
            m_signatureForm?.Close();
            m_listForm = m_docsForm = m_signatureForm = null;
            m_theme?.Dispose();
            m_theme = null;
        }

        private void Layout()
        {
            var state = m_state;
            var caret = state?.Caret;
            // Hides everything when there is no state, no caret, neither suggest nor signature, no
            // parent window, or a hidden control.
            if (state == null || caret == null || (state.Suggest == null && state.Signature == null) || m_control.ParentWindow is not { } window || !m_control.Visible)
            {
                HideAll();
                return;
            }
            AttachOwner(window);
            var theme = m_theme ??= new PopupTheme(m_themeModel);
            m_list.Theme = theme;
            m_docs.Theme = theme;
            m_signature.Theme = theme;

            var caretLocation = m_control.PointToScreen(new PointF((float)caret.X, (float)caret.Y));
            // WordX is the start of the word being completed, so the horizontal anchor is the word
            // start rather than the caret.
            var caretLeft = m_control.PointToScreen(new PointF((float)caret.WordX, (float)caret.Y)).X;
            // A 1-pixel-wide rectangle as tall as the caret line, used as the anchor the popups
            // avoid.
            var cursor = new RectangleF(caretLocation.X, caretLocation.Y, 1f, (float)caret.Height);

            var screen = Screen.FromPoint(caretLocation);
            var work = screen.WorkingArea;

            var listSize = SizeF.Empty;
            var docsSize = SizeF.Empty;
            var signatureSize = SizeF.Empty;
            if (state.Suggest is { } suggest && suggest.ListVersion == m_itemsVersion && m_items.Length > 0)
            {
                m_list.SetItems(m_items, m_itemsVersion);
                // Clamps the focus to the last item: with 3 items and Focused 7, index 2 is
                // focused.
                m_list.SetFocused(Math.Min(suggest.Focused, m_items.Length - 1));
                listSize = m_list.Measure();
                m_docs.SetDocs(suggest.Docs);
                if (m_docs.HasContent)
                {
                    docsSize = m_docs.Measure();
                }
            }
            // Shifts left by the list's text inset so item text lines up with the word start.
            var left = caretLeft - m_list.TextInset;
            if (state.Signature is { } signature)
            {
                // The signature may be at most as wide as the distance from its left edge to the
                // right edge of the work area.
                m_signature.AvailableWidth = work.Right - left;
                m_signature.ShowDocs = Ed.NativePopupsSignatureDocs;
                m_signature.SetSignature(signature);
                signatureSize = m_signature.Measure();
            }
            var rowHeight = theme.RowHeight;
            var placement = PopupLayout.Compute(cursor, left, work, listSize, docsSize, signatureSize, rowHeight + 2f, Ed.NativePopupsSignatureBelow);
            if (placement.List.Height > 0f)
            {
                // For example, a list height of 202 with rows of 20 gives floor(200 / 20) = 10
                // visible rows.
                m_list.SetVisibleRows((int)Math.Floor((placement.List.Height - 2f) / rowHeight));
            }

            // Rectangles with no width or height conceal their form instead of showing it.
            Place(ref m_listForm, m_list, placement.List, window);
            Place(ref m_docsForm, m_docs, placement.Docs, window);
            Place(ref m_signatureForm, m_signature, placement.Signature, window);
            // Takes the snapshot after placement so it holds the actual form bounds; Record drops
            // it if nothing is visible.
            PopupDump.Record(this, new PopupDump.Snapshot(state, m_items, cursor, caretLeft, work, screen.LogicalPixelSize, rowHeight, theme.LineHeight, ShownBounds(m_listForm),
                ShownBounds(m_docsForm), ShownBounds(m_signatureForm), m_list));
        }

        private static RectangleF ShownBounds(PopupForm? form)
        {
            // Hidden or never-created forms report an empty rectangle.
            return form is { Visible: true } ? form.Bounds : RectangleF.Empty;
        }

        private static void Place(ref PopupForm? form, PopupView view, RectangleF rect, Window owner)
        {
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                form?.Conceal();
                return;
            }
            form ??= new PopupForm(view);
            form.Place(owner, rect);
        }

        private void AttachOwner(Window owner)
        {
            // The same owner returns early, so handlers are not subscribed twice.
            if (m_owner == owner)
            {
                return;
            }
            DetachOwner();
            m_owner = owner;
            m_owner.LocationChanged += OnOwnerChanged;
            m_owner.SizeChanged += OnOwnerChanged;
            m_owner.WindowStateChanged += OnOwnerChanged;
            m_owner.Shown += OnOwnerShown;
            m_owner.Closed += OnOwnerClosed;
        }

        private void DetachOwner()
        {
            if (m_owner == null)
            {
                return;
            }
            m_owner.LocationChanged -= OnOwnerChanged;
            m_owner.SizeChanged -= OnOwnerChanged;
            m_owner.WindowStateChanged -= OnOwnerChanged;
            m_owner.Shown -= OnOwnerShown;
            m_owner.Closed -= OnOwnerClosed;
            m_owner = null;
        }

        private void OnOwnerChanged(object? sender, EventArgs e)
        {
            if (!m_disposed)
            {
                Layout();
            }
        }

        private void OnOwnerShown(object? sender, EventArgs e)
        {
            if (!m_disposed)
            {
                Layout();
            }
        }

        private void OnOwnerClosed(object? sender, EventArgs e)
        {
            // Unsubscribes as well, so a later Layout with a window attaches again.
            HideAll();
            DetachOwner();
        }
    }
}
