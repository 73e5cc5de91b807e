/*
 * Autocomplete source contract: record tags in use, then query suggestions for input.
 */
using System.Collections.Generic;

namespace BelvoTo.UiKeyboard
{
    public interface IKeyboardAutoComplete
    {
        public void UpdateUsedTagList(List<string> tagsInUse);

        public List<string> FindTagsFromString(string listing);
    }
}
