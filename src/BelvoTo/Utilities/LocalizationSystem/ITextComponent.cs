using UnityEngine;

namespace BelvoTo.Utilities.LocalizationSystem
{
	/// <summary>
	/// The interface to a text component.
	/// </summary>
	public interface ITextComponent
	{
		void SetText(string text);

		string GetText();
	}
}
