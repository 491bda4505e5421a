/*
 * Xamarin.Forms entry with spell checking on and the app theme applied. It exposes its actions and
 * focus through IInputViewActions.
 */
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
	public class Entry : Xamarin.Forms.Entry, IInputViewActions
	{
		public InputViewActions InputViewActions { get; } = new InputViewActions();

		public Entry()
		{
			IsSpellCheckEnabled = true;
			Builders.ViewBuilder.ConfigureTheme( this );
		}

		bool IInputViewActions.IsFocused => IsFocused;
	}
}
