/*
 * Suggests autocomplete entries by returning each word from a fixed list, extended with the
 * caller's words, that contains the typed text.
 */
using System.Collections.Generic;

namespace BelvoTo.UiKeyboard
{
	public class TagsTestClass : IKeyboardAutoComplete
	{
		public List<string> FixedList;

		public TagsTestClass (List<string> matchList)
		{
			FixedList = new List<string> { "fish", "cat", "dog", "doge", "dawg", "dag", "dog-mog-opoppulus-everlasting" };
			// matchList must not be null, since AddRange throws on null.
			FixedList.AddRange(matchList);
		}

		public List<string> FindTagsFromString (string input)
		{
			var potentialMatches = new List<string>();

			if (!string.IsNullOrWhiteSpace(input))
			{
				foreach (var tagContent in FixedList)
				{
					// Case-sensitive substring test: "og" matches "dog", "doge" and
					// "dog-mog-opoppulus-everlasting" but not "dawg".
					if (tagContent.Contains(input))
					{
						potentialMatches.Add(tagContent);
					}
				}
			}

			return potentialMatches;
		}
	}
}
