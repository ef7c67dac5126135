/*
 * A borderless floating window that hosts the completion grid and passes list setup, filtering and
 * selection moves straight through to it. On closing it sets FormHasBeenClosed and then invokes
 * the callback given at construction.
 */
using System;
using System.Collections.Generic;
using Ed.Common;
using Eto.Drawing;
using Eto.Forms;

namespace Ed.Eto.forms
{
    internal class AutocompleteWindow : FloatingForm
    {
        private AutocompleteGridView completionsGV;
        public bool FormHasBeenClosed = false;

        public AutocompleteWindow(Action callWhenClosing)
        {
            Init(callWhenClosing);
        }

        public void SetWindowLocation(int x, int y)
        {
            this.Location = new Point(x, y);
        }

        public void SetCompletionItems(IList<CompletionItem> completionItems)
        {
            completionsGV.SetCompletionItems(completionItems);
        }

        public void FilterCompletionItems(string startsWithText, bool resetFilter)
        {
            completionsGV.FilterCompletionItems(startsWithText, resetFilter);
        }

        public void NextSelectedItem()
        {
            completionsGV.NextSelectedItem();
        }

        public void PreviousSelectedItem()
        {
            completionsGV.PreviousSelectedItem();
        }

        public CompletionItem SelectedCompletionItem => completionsGV.SelectedCompletionItem;
        /// <summary>
        /// The null-conditional makes this read false instead of throwing if the grid field is
        /// null.
        /// </summary>
        public bool HasCompletionItems => completionsGV?.HasCompletionItems ?? false;

        private void Init(Action callWhenClosing)
        {
            this.ClientSize = new Size(300, 600);
            this.WindowStyle = WindowStyle.None;
            // The window is shown without being activated.
            this.ShowActivated = false;

            this.completionsGV = new AutocompleteGridView();
            completionsGV.Border = BorderType.None;
            // The grid is given a fixed height of 200, which is less than the 600-high client area
            // it sits in.
            completionsGV.Height = 200;

            this.Content = new TableLayout
            {
                Rows =
                {
                    completionsGV
                }
            };
            // The flag is set before the callback runs, so a callback that reads FormHasBeenClosed
            // already sees true.
            this.Closing += (s, e) =>
            {
                this.FormHasBeenClosed = true;
                callWhenClosing?.Invoke();
            };
        }
    }
}
