/*
 * Xamarin.Forms editor with spell checking on and the app theme applied. It exposes its actions
 * and focus state through IInputViewActions.
 */
using Evdanex.AppStudio.Client.Builders;
using System.ComponentModel;

namespace Evdanex.AppStudio.Client.Views
{
	public class Editor : Xamarin.Forms.Editor, IInputViewActions
	{
		public InputViewActions InputViewActions { get; } = new InputViewActions();

		public Editor()
		{
			this.IsSpellCheckEnabled = true;
			ViewBuilder.ConfigureTheme( this );
		}

		bool IInputViewActions.IsFocused => IsFocused;
	}
}
