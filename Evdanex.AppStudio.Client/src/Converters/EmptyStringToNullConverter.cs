/*
 * Maps between stored values and editor text, turning null into "" on the way in and "" into null
 * on the way out. With IsTranslationId set, the stored value is a translation id. Convert shows
 * its translated text, the literal after a leading "=", or "tid:" plus the id when no designed app
 * is available, and it remembers the id. ConvertBack writes the edited text into the localization
 * under that id, and creates a new id when none was remembered. Convert must therefore run before
 * ConvertBack for the same editor, since the fields it sets decide which id is updated.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Globalization;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Client.Converters
{
	public class EmptyStringToNullConverter: IValueConverter
	{
		/// <summary>
		/// Ids in this list are cloned before display, so edits go to a copy and not to the shared
		/// entry.
		/// </summary>
		private static List<string> ReadonlyTranslationIds= new List<string>()
		{
			"!DefaultTileDescription"
		};
		/// <summary>
		/// Static, so across all instances only one prompt to add a language is shown at a time.
		/// </summary>
		private static bool _isAskVisible= false;
		public bool IsTranslationId {get; internal set;}
		public MobileHost MobileHost {get; set;}
		public string Language {get; internal set;}
		public Editor View {get; set;}
		private string _tidSticker;
		private string _msgOriginal;
		private string _syncCoreMsg;
		private bool _isReadOnly;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Reset on every call so an id from an earlier value doesn't carry over into
			// ConvertBack.
			_tidSticker= null;
			if(value==null)return "";
            if (IsTranslationId)
            {
                string tid = value as string;
                if (tid != null)
                {
                    if (tid.StartsWith("="))
                    {
                        // "=" marks literal text: "=Hello" shows "Hello" and keeps it as
                        // _msgOriginal, which seeds the English translation when a new id is
                        // created.
                        tid = tid.Substring(1); _msgOriginal = tid;
                        return tid;
                    }
                    else if (tid != "!*" && MobileHost!=null)
                    {
						// Ids starting with "!" are treated as read-only; editing them returns the
						// same id unchanged.
						_tidSticker = tid; _isReadOnly= tid.StartsWith("!");
						if(View!=null)View.IsReadOnly= _isReadOnly;
						MobileApplication app= GetApp();
						if(app!=null)
						{
							if(ReadonlyTranslationIds.Contains(_tidSticker))
							{
								_tidSticker= app.CloneTranslation(_tidSticker);
							}
							string lang= Language ?? MobileHost.Translator.Language;
							return app.Localization.Translate(_tidSticker, lang, MobileApplicationLocalization.Default);
						}
                    }
                    // Reached for "!*", when MobileHost is null, or when there is no designed app.
                    return "tid:"+tid;
                }
            }
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string v = value as string;
			if (v != null)
			{
				if (v.Length == 0) return null;
				v = v.NormalizeEndLine();
				value = v;
				if (IsTranslationId)
				{
					// Text still carrying the "tid:" prefix is reduced back to the bare id, so
					// "tid:Title" gives "Title".
					if (v.StartsWith("tid:"))
					{
						v = v.Substring(4);
						if (v.Length == 0) return null;
						return v;
					}
                    MobileApplication app= GetApp();
                    // Without a designed app the text is stored as a literal with the "=" marker.
                    if (app == null) { return "=" + v; }
					if(_isReadOnly)return _tidSticker;
					if(_tidSticker==null)
					{ 
						_tidSticker= app.CreateTranslationId();
						if(_msgOriginal!=null)
						{
							app.Localization.AddTranslation("en", _tidSticker, _msgOriginal);
						}
						else
						{
							_syncCoreMsg= _tidSticker;
						}
					}
					// For a new id that had no literal original, the English entry follows each
					// edit as well, so the text always has an English version.
					if(_syncCoreMsg==_tidSticker)app.Localization.AddTranslation("en", _tidSticker, v);
					string trlLanguage= Language ?? MobileHost.Translator.Language;
					app.Localization.AddTranslation(trlLanguage, _tidSticker, v);
					if(MobileHost!=null)
					{
						// If the editing language isn't yet available in the app, ask once, on a
						// detached task, whether to add it; the flag is cleared whatever the
						// answer.
						if(!_isAskVisible && !app.Localization.AvailableLanguages.Contains(trlLanguage))
						{
							_isAskVisible= true;
							SmartDispatcher.RunDetachedTask(async ()=>
							{
								try
								{
									if(await MobileHost.Task.ConfirmAsync(MobileHost.Translator["!Confirm.AddAvailableLanguage{1}", MobileHost.Translator["!CultureNative."+trlLanguage]], MobileHost.Translator["!Menu.Add"]))
									{
										app.Localization.AddAvailableLanguage(trlLanguage);
									}
								}
								finally
								{
									_isAskVisible= false;
								}
                            });
						}
					}
					return _tidSticker;
				}
			}			
			return value;
		}

		private MobileApplication GetApp()
		{
			return MobileHost==null ? null : MobileHost.GetDesignedApplication();
		}
	}
}
