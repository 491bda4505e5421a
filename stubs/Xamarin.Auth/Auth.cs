// Stand-in for Xamarin.Auth: the package is not served here and sign-in through another
// service's web page is not rebuilt. The presenter never signs in: it reports the failure
// through the authenticator's Error and then completes it unauthenticated, as a user who closes
// the sign-in page would. Only the members the program calls.
using System;
using System.Collections.Generic;
using NLog;

namespace Xamarin.Auth
{
	/// <summary>
	/// Imitates the Xamarin.Auth types the program uses: the authenticators only keep their
	/// constructor arguments and exchange no tokens, and a completion counts as authenticated only
	/// when it carries an account, so the null account from OnCancelled reads as not signed in.
	/// </summary>
	public class Account
	{
		public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
	}

	public class AuthenticatorCompletedEventArgs : EventArgs
	{
		public AuthenticatorCompletedEventArgs(Account account)
		{
			Account = account;
		}

		public Account Account { get; }

		public bool IsAuthenticated => Account != null;
	}

	public class AuthenticatorErrorEventArgs : EventArgs
	{
		public AuthenticatorErrorEventArgs(string message)
		{
			Message = message;
		}

		public string Message { get; }
	}

	public abstract class Authenticator
	{
		protected Authenticator(bool isUsingNativeUI)
		{
			IsUsingNativeUI = isUsingNativeUI;
		}

		public bool IsUsingNativeUI { get; }

		/// <summary>The sign-in page this authenticator opens.</summary>
		public abstract Uri AuthorizeUrl { get; }

		public event EventHandler<AuthenticatorCompletedEventArgs> Completed;

		public event EventHandler<AuthenticatorErrorEventArgs> Error;

		public void OnError(string message)
		{
			Error?.Invoke(this, new AuthenticatorErrorEventArgs(message));
		}

		public void OnCancelled()
		{
			Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(null));
		}
	}

	public class OAuth1Authenticator : Authenticator
	{
		public OAuth1Authenticator(string consumerKey, string consumerSecret, Uri requestTokenUrl, Uri authorizeUrl, Uri accessTokenUrl, Uri callbackUrl, bool isUsingNativeUI = false)
			: base(isUsingNativeUI)
		{
			ConsumerKey = consumerKey;
			ConsumerSecret = consumerSecret;
			RequestTokenUrl = requestTokenUrl;
			AuthorizeUrl = authorizeUrl;
			AccessTokenUrl = accessTokenUrl;
			CallbackUrl = callbackUrl;
		}

		public string ConsumerKey { get; }
		public string ConsumerSecret { get; }
		public Uri RequestTokenUrl { get; }
		public override Uri AuthorizeUrl { get; }
		public Uri AccessTokenUrl { get; }
		public Uri CallbackUrl { get; }
	}

	public class OAuth2Authenticator : Authenticator
	{
		public OAuth2Authenticator(string clientId, string scope, Uri authorizeUrl, Uri redirectUrl, bool isUsingNativeUI = false)
			: this(clientId, null, scope, authorizeUrl, redirectUrl, null, isUsingNativeUI)
		{
		}

		public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl, bool isUsingNativeUI = false)
			: base(isUsingNativeUI)
		{
			ClientId = clientId;
			ClientSecret = clientSecret;
			Scope = scope;
			AuthorizeUrl = authorizeUrl;
			RedirectUrl = redirectUrl;
			AccessTokenUrl = accessTokenUrl;
		}

		public string ClientId { get; }
		public string ClientSecret { get; }
		public string Scope { get; }
		public override Uri AuthorizeUrl { get; }
		public Uri RedirectUrl { get; }
		public Uri AccessTokenUrl { get; }
	}
}

namespace Xamarin.Auth.Presenters
{
	public class OAuthLoginPresenter
	{
		private static readonly Logger Log = LogManager.GetLogger("Xamarin.Auth");

		public event EventHandler<AuthenticatorCompletedEventArgs> Completed;

		public void Login(Authenticator authenticator)
		{
			// Subscribers to the presenter's Completed receive the null-account completion that
			// OnCancelled raises below.
			authenticator.Completed += (s, e) => Completed?.Invoke(this, e);
			var message = "Sign-in through " + authenticator.AuthorizeUrl?.Host + " is not available on this device.";
			Log.Warn(message);
			authenticator.OnError(message);
			authenticator.OnCancelled();
		}
	}
}
