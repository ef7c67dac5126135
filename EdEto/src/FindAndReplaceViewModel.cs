/*
 * View model for a find-and-replace panel: it holds the search options and shows hit counts, while
 * all searching, selecting and replacing in the text is done by six delegates passed to the
 * constructor. Changing the regex, match-case or whole-word option starts a fresh full search
 * without waiting for it. FindInAllAsync stores the returned match list, selects the first entry
 * flagged IsMatch, and raises change notifications for the count text and the replace-enabling
 * flags. ReplaceAsync replaces all matches or the selected one and then searches again. When
 * nothing is selected it only moves to the next or previous match. Property names for
 * PropertyChanged are read from lambda expressions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Reflection;

namespace Ed.Eto
{
    /// <summary>
    /// Only some members raise PropertyChanged: SearchText, SearchDirection, ReplaceAll and
    /// ButtonHeight are plain auto-properties, so setting them notifies nothing and starts no
    /// search.
    /// </summary>
    internal class FindAndReplaceViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Takes the search text, a regex flag, a match-case flag, a match-whole-word flag and a
        /// fifth flag, true when searching backwards. Each result
        /// holds groups, start and end line, start and end column, and an IsMatch flag.
        /// </summary>
        private readonly Func<string, bool, bool, bool, bool, Task<IList<(IList<string>, int, int, int, int, bool)>>> findMatches;
        /// <summary>
        /// Returns a single match. A tuple whose fields are all null or zero counts as no selection
        /// in AMatchIsSelected.
        /// </summary>
        private readonly Func<string, bool, bool, bool, Task<(IList<string> Groups, int StartLineNumber, int EndLineNumber, int StartColumn, int EndColumn)>> findNextMatch;
        private readonly Func<string, bool, bool, bool, Task<(IList<string> Groups, int StartLineNumber, int EndLineNumber, int StartColumn, int EndColumn)>> findPreviousMatch;
        /// <summary>
        /// Takes the replacement text; ReplaceAsync uses it when ReplaceAll is set, and uses
        /// replaceFindMatch otherwise.
        /// </summary>
        private readonly Func<string, Task> replaceFindMatches;
        private readonly Func<string, Task> replaceFindMatch;
        private readonly Func<Task> clearFindMatches;

        public string SearchText { get; set; } = "";

        /// <summary>
        /// Starts as "" so the Equals call in the setter has a non-null receiver on first use.
        /// </summary>
        private string replacementText = "";
        /// <summary>
        /// 1 means forward. Any other value, not just -1, counts as backward through
        /// SearchAscending.
        /// </summary>
        public int SearchDirection { get; set; } = 1;

        /// <summary>
        /// 0 selects plain text and 1 selects regex. Any other value makes both SearchWithRegex and
        /// SearchWithoutRegex false.
        /// </summary>
        private int textOrRegex;
        private bool matchCase;
        private bool matchWholeWord;
        private bool multiline;

        private readonly string hitStr = "hit";
        private readonly string hitsStr = "hits";
        private readonly Tuple<int, string> unselectedHit = Tuple.Create(-1, "");

        /// <summary>
        /// Null until the first FindInAllAsync. MatchCount treats null as zero hits.
        /// </summary>
        private IList<(IList<string> Groups, int StartLineNumber, int EndLineNumber, int StartColumn, int EndColumn, bool IsMatch)> matches;

        public FindAndReplaceViewModel(
            Func<string, bool, bool, bool, bool, Task<IList<(IList<string>, int, int, int, int, bool)>>>
            findMatches,
            Func<string, bool, bool, bool, Task<(IList<string> Groups, int StartLineNumber, int EndLineNumber, int StartColumn, int EndColumn)>>
            findNextMatch,
            Func<string, bool, bool, bool, Task<(IList<string> Groups, int StartLineNumber, int EndLineNumber, int StartColumn, int EndColumn)>>
            findPreviousMatch,
            Func<string, Task>
            replaceFindMatches,
            Func<string, Task>
            replaceFindMatch,
            Func<Task>
            clearFindMatches)
        {
            this.findMatches = findMatches;
            this.findNextMatch = findNextMatch;
            this.findPreviousMatch = findPreviousMatch;
            this.replaceFindMatches = replaceFindMatches;
            this.replaceFindMatch = replaceFindMatch;
            this.clearFindMatches = clearFindMatches;
        }

        public bool SearchTextExists => !string.IsNullOrEmpty(SearchText);

        public string ReplacementText
        {
            get
            {
                return replacementText;
            }
            set
            {
                // Notifies the combined flag rather than ReplacementText itself, because that flag
                // depends on both texts.
                if (!replacementText.Equals(value))
                {
                    replacementText = value;
                    RaisePropertyChanged(() => MatchesExistAndSearchTextNotEqualReplacementText);
                }
            }
        }

        public bool ReplaceAll { get; set; }

        private bool SearchAscending => SearchDirection == 1;

        public int TextOrRegex
        {
            get
            {
                return textOrRegex;
            }
            set
            {
                if (textOrRegex != value)
                {
                    textOrRegex = value;
                    // The returned task is discarded, so the setter returns before the new search
                    // finishes.
                    RaisePropertyChanged(() => SearchWithoutRegex);
                    _ = FindInAllAsync();
                }
            }
        }

        private bool SearchWithRegex => TextOrRegex == 1;

        public bool SearchWithoutRegex => TextOrRegex == 0;

        public bool MatchCase
        {
            get
            {
                return matchCase;
            }
            set
            {
                if (matchCase != value)
                {
                    matchCase = value;
                    RaisePropertyChanged(() => MatchCase);
                    _ = FindInAllAsync();
                }
            }
        }

        public bool MatchWholeWord
        {
            get
            {
                return matchWholeWord;
            }
            set
            {
                if (matchWholeWord != value)
                {
                    matchWholeWord = value;
                    RaisePropertyChanged(() => MatchWholeWord);
                    _ = FindInAllAsync();
                }
            }
        }

        public bool Multiline
        {
            get
            {
                return multiline;
            }
            set
            {
                if (multiline != value)
                {
                    multiline = value;
                    // Changes only the height; unlike the other options it triggers no new search.
                    RaisePropertyChanged(() => TextControlHeight);
                }
            }
        }

        public int ButtonHeight { get; set; }

        public int TextControlHeight
        {
            get
            {
                if (Multiline)
                {
                    // For example, a ButtonHeight of 24 gives 48 in multiline mode.
                    return ButtonHeight * 2;
                }

                return ButtonHeight;
            }
        }

        public int MatchCount
        {
            get
            {
                return matches?.Count ?? 0;
            }
        }

        public string MatchCountText
        {
            get
            {
                if (!string.IsNullOrEmpty(SearchText))
                {
                    // With 1 match this gives "1 hit"; with 0 or 3 it gives "0 hits" or "3 hits".
                    // An empty SearchText gives "" even if matches are still stored.
                    return $"{MatchCount} {(MatchCount == 1 ? hitStr : hitsStr)}";
                }
                return "";
            }
        }

        public void ClearAllHits()
        {
            // Clears the editor-side highlights first and then the local list. SelectedMatch is
            // left as it is, and no PropertyChanged is raised.
            clearFindMatches?.Invoke();
            matches?.Clear();
        }

        public async Task FindInAllAsync()
        {
            // The fifth argument is true when searching backwards, which is any SearchDirection
            // other than 1.
            matches = await findMatches(SearchText, SearchWithRegex, MatchCase, MatchWholeWord, !SearchAscending);
            // With no matches, SelectedMatch keeps whatever it held before.
            if (MatchesExist)
            {
                // FirstOrDefault on a value-tuple list yields (null, 0, 0, 0, 0, false) when no
                // entry has IsMatch set, and the next check tells that apart from a real entry.
                var (Groups, StartLineNumber, EndLineNumber, StartColumn, EndColumn, IsMatch) = matches.FirstOrDefault(m => m.IsMatch);
                if (Groups != null || StartLineNumber != 0 || EndLineNumber != 0 || StartColumn != 0 || EndColumn != 0 || IsMatch)
                {
                    SelectedMatch = (Groups, StartLineNumber, EndLineNumber, StartColumn, EndColumn);
                }
            }
            // Raised after the await, so bindings read the new list.
            RaisePropertyChanged(() => MatchCountText);
            RaisePropertyChanged(() => MatchesExist);
            RaisePropertyChanged(() => MatchesExistAndSearchTextNotEqualReplacementText);
        }

        public bool MatchesExist => MatchCount > 0;

        /// <summary>
        /// Uses ordinal, case-sensitive Equals. Searching "foo" with replacement "foo" gives false,
        /// but "Foo" with "foo" gives true.
        /// </summary>
        public bool MatchesExistAndSearchTextNotEqualReplacementText => MatchesExist && !(SearchText.Equals(ReplacementText));

        public async Task FindNextOrPreviousMatch()
        {
            if (SearchAscending)
            {
                // Only SelectedMatch changes here; the match list and the notifications are not
                // refreshed.
                SelectedMatch = await findNextMatch(SearchText, SearchWithRegex, MatchCase, MatchWholeWord);
            }
            else
            {
                SelectedMatch = await findPreviousMatch(SearchText, SearchWithRegex, MatchCase, MatchWholeWord);
            }
        }

        private (IList<string> Groups, int StartLineNumber, int EndLineNumber, int StartColumn, int EndColumn) SelectedMatch { get; set; }

        private bool AMatchIsSelected
        {
            get
            {
                var (Groups, StartLineNumber, EndLineNumber, StartColumn, EndColumn) = SelectedMatch;
                // This is the same all-default test as in FindInAllAsync, without the IsMatch
                // field that this tuple lacks.
                return Groups != null || StartLineNumber != 0 || EndLineNumber != 0 || StartColumn != 0 || EndColumn != 0;
            }
        }

        public async Task ReplaceAsync()
        {
            // ReplaceAll takes priority regardless of whether a match is selected.
            if (ReplaceAll)
            {
                await replaceFindMatches(replacementText);
                // Searches again, because the replacement changed the text and the old positions
                // and count no longer hold.
                await FindInAllAsync();
            }
            else if (AMatchIsSelected)
            {
                await replaceFindMatch(replacementText);
                await FindInAllAsync();
            }
            else
            {
                // With nothing selected, the first call only selects a match, and a later call
                // replaces it.
                await FindNextOrPreviousMatch();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Turns a lambda such as () =&gt; MatchCase into "MatchCase". It throws for a null
        /// expression, a body that is not a member access, a field access, or a static property.
        /// </summary>
        internal static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new ArgumentNullException("propertyExpression");
            }

            // For example, () => A + B fails here, while () => matchCase passes this check but
            // fails the property check below.
            if (!(propertyExpression.Body is MemberExpression memberExpression))
            {
                throw new ArgumentException(@"The expression is not a member access expression.",
                    "propertyExpression");
            }

            if (!(memberExpression.Member is PropertyInfo property))
            {
                throw new ArgumentException(@"The member access expression does not access a property.",
                    "propertyExpression");
            }

            // Passing true includes non-public getters, so private properties such as
            // SearchWithRegex are accepted too.
            MethodInfo getMethod = property.GetGetMethod(true);
            if (getMethod.IsStatic)
            {
                throw new ArgumentException(@"The referenced property is a static property.", "propertyExpression");
            }

            return memberExpression.Member.Name;
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            var propertyName = ExtractPropertyName(propertyExpression);
            RaisePropertyChanged(propertyName);
        }

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            // The null check skips raising when nobody has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
