/*
 * Declares one lookup that maps an input string to a list of tag strings.
 */
namespace BelvoTo.UiKeyboard {
using System.Collections.Generic;

public interface IKeyboardAutoComplete
{
	List<string> FindTagsFromString(string input);
}
}
