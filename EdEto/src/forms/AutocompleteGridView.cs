/*
 * Keeps a completion list in two collections: the full set from the last SetCompletionItems call,
 * and a filtered subset that is the grid's data store, so only filtered entries appear as rows.
 * Filtering keeps items whose label starts with a prefix, ignoring case. NextSelectedItem and
 * PreviousSelectedItem move the selection through the filtered rows and wrap at both ends. Each
 * row shows the item's kind and then its label in two read-only, unsortable columns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Ed.Common;
using Eto.Drawing;
using Eto.Forms;

namespace Ed.Eto.forms
{
    internal class AutocompleteGridView : GridView
    {
        private ObservableCollection<CompletionItem> completionItems;
        private ObservableCollection<CompletionItem> filteredCompletionItems;

        public void SetCompletionItems(IList<CompletionItem> completionItems)
        {
            // Both collections are emptied before refilling, so passing null or an empty list
            // leaves the grid with no rows and no selection.
            filteredCompletionItems.Clear();
            this.completionItems.Clear();
            if (completionItems != null &&
                completionItems.Count > 0)
            {
                foreach (var item in completionItems)
                {
                    this.completionItems.Add(item);
                    filteredCompletionItems.Add(item);
                }
            }

            // The first row is selected whenever items arrive, so there is always a current
            // choice.
            if ((completionItems?.Count ?? 0) > 0)
                this.SelectRow(0);
            else
                this.UnselectAll();
        }

        public void FilterCompletionItems(string startWithText, bool resetFilter)
        {
            // With no unfiltered items the call does nothing, and the filtered list is left as it
            // was.
            if (HasUnfilteredCompletionItems)
            {
                // When resetFilter is set, matching runs against the full set, so a shorter prefix
                // can bring items back. Otherwise the current filtered list is narrowed further.
                // An empty prefix matches every label.
                var compItems = (resetFilter ? completionItems : filteredCompletionItems).Where(ci =>
                    ci.label.StartsWith(startWithText, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (compItems.Count > 0)
                {
                    filteredCompletionItems.Clear();
                    foreach (var item in compItems)
                    {
                        filteredCompletionItems.Add(item);
                    }
                    SelectRow(0);
                }
                else
                {
                    // When nothing matches, the grid is emptied but the full set is kept, so a
                    // later call with resetFilter can refill it.
                    filteredCompletionItems.Clear();
                }
            }
        }

        public void NextSelectedItem()
        {
            if (filteredCompletionItems.Count == 0)
                return;
            var selectedRow = base.SelectedRow + 1;
            // Moving forward wraps: with three rows, stepping from row 2 goes to row 0.
            selectedRow = selectedRow >= filteredCompletionItems.Count ? 0 : selectedRow;
            base.SelectedRow = selectedRow;
            SelectRow(selectedRow);
        }

        public void PreviousSelectedItem()
        {
            if (filteredCompletionItems.Count == 0)
                return;
            var selectedRow = base.SelectedRow - 1;
            // Moving back from row 0 wraps to the last row, e.g. row 2 of three.
            selectedRow = selectedRow < 0 ? filteredCompletionItems.Count - 1 : selectedRow;
            base.SelectedRow = selectedRow;
            SelectRow(selectedRow);
        }

        /// <summary>
        /// This is null when the selected item is not a CompletionItem or nothing is selected,
        /// because the as-cast yields null.
        /// </summary>
        public CompletionItem SelectedCompletionItem => base.SelectedItem as CompletionItem;
        public bool HasCompletionItems => filteredCompletionItems != null && filteredCompletionItems.Count > 0;
        public bool HasUnfilteredCompletionItems => completionItems != null && completionItems.Count > 0;

        public AutocompleteGridView()
        {
            this.ShowHeader = false;
            this.completionItems = new ObservableCollection<CompletionItem>();
            this.filteredCompletionItems = new ObservableCollection<CompletionItem>();
            // The grid is bound to the filtered collection, so the Clear and Add calls on it are
            // what change the visible rows.
            this.DataStore = filteredCompletionItems;
            this.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property((CompletionItem ci) => ci.kind) },
                AutoSize = true,
                Editable = false,
                Resizable = true,
                Sortable = false
            });
            this.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property((CompletionItem ci) => ci.label) },
                AutoSize = true,
                Editable = false,
                Resizable = true,
                Sortable = false
            });
        }
    }
}
