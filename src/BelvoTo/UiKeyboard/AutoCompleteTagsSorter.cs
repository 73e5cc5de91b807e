/*
 * Suggests tags for typed input: every fixed-list entry containing the input, case-insensitively,
 * minus tags currently in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelvoTo.UiKeyboard
{
    public class AutoCompleteTagsSorter : IKeyboardAutoComplete
    {
        public List<string> FixedList = new();
        public List<string> InUseList = new();

        public AutoCompleteTagsSorter(List<string> matchList)
        {
            FixedList.AddRange(matchList);
            InUseList.Clear();
        }

        public void UpdateUsedTagList(List<string> tagsInUse)
        {
            // Keeps the caller's list by reference, so later edits to it change the filtering.
            InUseList = tagsInUse;
        }

        public virtual List<string> FindTagsFromString(string input)
        {
            var matchs = new List<string>();
            if (!string.IsNullOrWhiteSpace(input))
                foreach (var listing in FixedList)
                    if (listing.IndexOf(input, StringComparison.OrdinalIgnoreCase) >= 0)
                        matchs.Add(listing);

            // Except also drops duplicate matches, keeping first-seen order; blank input yields an
            // empty list. E.g. input "ap", fixed "Apple","Grape","Pear", in use "Grape" returns
            // "Apple".
            return matchs.Except(InUseList).ToList();
        }
    }
}
