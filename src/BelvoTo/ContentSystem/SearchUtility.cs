/*
 * Adds and removes TextMeshPro rich-text highlights for search words. HighlightWordsInText first
 * strips any existing tags. It then finds the first occurrence of each word in a lowercased copy
 * and wraps each run of matched characters in a mark tag, optionally with a color tag, keeping the
 * text's original case. Results go either straight into a TMP_Text or into an overlay copy of an
 * input field's text component, and the Clear methods undo each of these. The search words are not
 * lowercased during matching, so GetActualSearchWords supplies them already lowercased. Stripping
 * and highlighting share one static StringBuilder.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// This utility class with static methods is used for highlighting search input 
    /// </summary>
    public static class SearchUtility
    {
        /// <summary>
        /// markColor is pasted directly after "&lt;mark", so it must carry its own leading '=' as
        /// the defaults do.
        /// </summary>
        public static void HighlightWordsInInput(TMP_InputField input, string[] searchWords, string color = "=#0000fffe")
        {
            var highlighted = HighlightWordsInText(input.text, searchWords, color);
            HighlightInputField(input, highlighted);
        }

        public static void HighlightInputField(TMP_InputField input, string text)
        {
            if (input == null)
            {
                return;
            }

            // Input field does not have a child for highlighted text, copy input textComponent
            var original = input.textComponent;
            // The overlay is taken to be the first child's TMP_Text. If there is none, the text
            // component is copied and parented under itself, so the copy keeps its settings.
            var overlay = original.transform.childCount > 0 ? original.transform.GetChild(0).GetComponent<TMP_Text>() : null;
            if (overlay == null)
            {
                // Make a copy and parent it to the original
                overlay = Object.Instantiate(original, original.transform);
            }

            overlay.text = text;
        }
        public static void ClearInputFieldOfHighlight(TMP_InputField input)
        {
            if (input == null)
            {
                return;
            }

            var original = input.textComponent;
            var overlay = original.transform.childCount > 0 ? original.transform.GetChild(0).GetComponent<TMP_Text>() : null;
            if (overlay != null)
            {
                // Removing the overlay object leaves the input's own text untouched.
                Object.Destroy(overlay.gameObject);
            }
        }

        public static string HighlightWordsInTMP(TMP_Text tmp, string[] searchWords, string markColor = "=#0000ffaa", string textColor = null)
        {
            if (tmp == null)
            {
                return null;
            }
            var text = tmp.text;
            // Because HighlightWordsInText strips first, repeated calls replace earlier highlights
            // instead of nesting them.
            text = HighlightWordsInText(text, searchWords, markColor, textColor);
            tmp.text = text;
            return text;
        }

        public static void ClearTMPOfHighlight(TMP_Text text)
        {  
            if (text == null || text.text == null)
            {
                return;
            }
            // Removes any <...> span, not only tags this class added. For example, "x<y>z" becomes
            // "xz".
            text.text = StripOldFormatting(text.text);
        }

        /// <summary>
        /// Uses the shared builder, so this is not reentrant or thread-safe. An unclosed '&lt;'
        /// is kept as plain text.
        /// </summary>
        private static string StripOldFormatting(string text)
        {
            _sb.Clear();
            var readStart = 0;
            while (readStart < text.Length)
            {
                var tagStart = text.IndexOf('<', readStart);

                if (tagStart >= 0)
                {
                    _sb.Append(text.Substring(readStart, tagStart - readStart));
                    var tagEnd = text.IndexOf('>', tagStart);
                    if (tagEnd < 0)
                    {
                        // Not a tag, keep the rest as plain text.
                        _sb.Append(text.Substring(tagStart));
                        break;
                    }

                    // Example: in "a < b <i>c", the '<' after 'a' meets another '<' before any
                    // '>', so "< b " is kept. Then "<i>" is dropped, giving "a < b c".
                    var nextStart = text.IndexOf('<', tagStart + 1);
                    if (nextStart >= 0 && nextStart < tagEnd)
                    {
                        // This '<' is not a tag start, keep it as plain text.
                        _sb.Append(text.Substring(tagStart, nextStart - tagStart));
                        readStart = nextStart;
                        continue;
                    }

                    readStart = tagEnd + 1;
                }
                else
                {
                    // End of line, write and finish
                    _sb.Append(text.Substring(readStart));
                    break;
                }
            }

            return _sb.ToString();
        }


        private static string HighlightWordsInText(string text, string[] searchWords, string markColor, string textColor = null)
        {
            if (text == null)
            {
                return null;
            }
            
            text = StripOldFormatting(text);
            
            var length = text.Length;
            // One flag per character of the stripped text. Matches of different words that overlap
            // or touch merge into one highlighted run.
            var matchPositions = new bool[length];
            var lowerCase = text.ToLower();

            var foundAnyMatch = false;

            foreach (var pattern in searchWords)
            {
                // IndexOf finds only the first occurrence, so later repeats of a word stay plain.
                var index = lowerCase.IndexOf(pattern);
                if (index >= 0)
                {
                    for (var c = index; c < pattern.Length + index; c++)
                    {
                        matchPositions[c] = true;
                    }
                    foundAnyMatch = true;    
                }
            }

            if (foundAnyMatch)
            {
                var readStart = 0;
                // Reusing _sb works here because StripOldFormatting has already turned its
                // contents into a string.
                _sb.Clear();

                var c = 0;
                while (c < length)
                {
                    var match = matchPositions[c];
                    if (match)
                    {   
                        // Start match
                        if (c > readStart)
                        {
                            _sb.Append(text.Substring(readStart, c - readStart));
                        }

                        // Example: "Red Cat" with words "red" and "cat" becomes <mark…>Red</mark>
                        // <mark…>Cat</mark>. The original capitals are kept because substrings
                        // come from text, not from lowerCase.
                        _sb.Append("<mark" + markColor + ">");
                        if (!string.IsNullOrEmpty(textColor))
                        {
                            _sb.Append("<color" + textColor + ">");
                        }
                        
                        readStart = c;
                        // Moves c to the first unmatched character, so the outer loop continues
                        // from there without its own increment.
                        for (; c < length; c++)
                        {
                            if (!matchPositions[c])
                            {
                                // Stop highlighting here
                                break;
                            }
                        }
                        _sb.Append(text.Substring(readStart, c - readStart));
                        if (!string.IsNullOrEmpty(textColor))
                        {
                            _sb.Append("</color>");
                        }

                        _sb.Append("</mark>");
                        readStart = c;
                        continue;
                    }
                    
                    c++;
                }
                
                // Appends the plain text after the last highlighted run.
                if (readStart < length)
                {
                    _sb.Append(text.Substring(readStart, length - readStart));
                }

                text = _sb.ToString();
            }

            // When nothing matched, the stripped text is still returned, so old highlights
            // disappear.
            return text;
        }

        private static StringBuilder _sb = new StringBuilder();

        public static string[] GetActualSearchWords(string searchPattern)
        {
            if (searchPattern == null)
            {
                return new string[0];
            }
            // Splits on spaces, tabs and line breaks, then drops the empty pieces that repeated
            // separators leave. For example, "  Red\tCat " gives "red" and "cat".
            var split = searchPattern.ToLower().Split(new []{' ', '\t', '\n', '\r'});
            var list = new List<string>();
            foreach (var word in split)
            {
                if (word.Length > 0)
                {
                    list.Add(word);
                }
            }

            return list.ToArray();
        }
    }
}
