/*
 * Runs an interactive OAuth sign-in and turns its outcome into an AuthData. GetAccessTokenAsync
 * chooses an OAuth1 or OAuth2 Xamarin.Auth authenticator from the provider name. The generic
 * "OAuth1" and "OAuth2" kinds take their endpoints from the caller, and the named services use
 * fixed endpoints. Every flow redirects to DefaultCallbackUri. The login UI is then started
 * through SmartDispatcher, and the presenter's Completed event completes a TaskCompletionSource
 * that the method awaits, so the call finishes only once the login ends.
 */
using System;
using System.Threading.Tasks;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using Xamarin.Auth;
using Xamarin.Auth.Presenters;
using NLog;

namespace Evdanex.AppStudio.Platform.Extensions
{
    using Authenticator = Xamarin.Auth.Authenticator;

    class AuthService : AppStudio.Extensions.IAuthService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Built on the first read of DefaultCallbackUri and reused for every later read.
        /// </summary>
        private static Uri _defaultCallbackUri;

        public static Uri DefaultCallbackUri
        {
            get
            {
                if (_defaultCallbackUri == null)
                {
                    // Relative resolution follows System.Uri rules: a base path ending in "/app/"
                    // gives "/app/auth/externalLoginCallback", while "/app" without the trailing
                    // slash gives "/auth/externalLoginCallback".
                    _defaultCallbackUri = new Uri(ApiClient.DefaultBaseUrl, "auth/externalLoginCallback");
                }
                return _defaultCallbackUri;
            }
        }

        /// <summary>
        /// Returns token data on success, and null when the login is cancelled, is not
        /// authenticated or its account properties can't be read. It throws for an unrecognized
        /// provider, or while building the authenticator when a URL string read from ad is null or
        /// not an absolute URI.
        /// </summary>
        public async Task<AuthData> GetAccessTokenAsync(AuthData ad)
        {
            Authenticator auth = null;

            // Matching is exact and case-sensitive. A null or unlisted Provider leaves auth null
            // and reaches the throw below.
            switch (ad.Provider)
            {
                case "OAuth1":
                    // Generic OAuth1 takes all three endpoints from ad, so RequestTokenUrl,
                    // AuthorizeUrl and AccessTokenUrl must each parse as an absolute URI.
                    auth = new OAuth1Authenticator(
                        consumerKey: ad.ClientId,
                        consumerSecret: ad.ClientSecret,
                        requestTokenUrl: new Uri(ad.RequestTokenUrl),
                        authorizeUrl: new Uri(ad.AuthorizeUrl),
                        accessTokenUrl: new Uri(ad.AccessTokenUrl),
                        callbackUrl: DefaultCallbackUri,
                        isUsingNativeUI: true);
                    break;

                case "OAuth2":
                    // With no client secret, no access-token URL is passed, so Xamarin.Auth reads
                    // the token from the authorize redirect. With a secret, it exchanges the
                    // returned code at AccessTokenUrl.
                    if (ad.ClientSecret == null)
                    {
                        auth = new OAuth2Authenticator(
                            clientId: ad.ClientId,
                            scope: ad.Scope,
                            authorizeUrl: new Uri(ad.AuthorizeUrl),
                            redirectUrl: DefaultCallbackUri,
                            isUsingNativeUI: true);
                    }
                    else
                    {
                        auth = new OAuth2Authenticator(
                            clientId: ad.ClientId,
                            clientSecret: ad.ClientSecret,
                            scope: ad.Scope,
                            authorizeUrl: new Uri(ad.AuthorizeUrl),
                            redirectUrl: DefaultCallbackUri,
                            accessTokenUrl: new Uri(ad.AccessTokenUrl),
                            isUsingNativeUI: true);
                    }
                    break;

                // The named providers fix their endpoints here and take only the client
                // credentials from ad. Every named OAuth2 case also fixes its own scope and
                // ignores ad.Scope.
                case "shoplo":
                    auth = new OAuth1Authenticator(
                        consumerKey: ad.ClientId,
                        consumerSecret: ad.ClientSecret,
                        requestTokenUrl: new Uri("https://api.shoplo.com/services/oauth/request_token"),
                        authorizeUrl: new Uri("https://api.shoplo.com/services/oauth/authorize"),
                        accessTokenUrl: new Uri("https://api.shoplo.com/services/oauth/access_token"),
                        callbackUrl: DefaultCallbackUri,
                        isUsingNativeUI: true);
                    break;

                case "google":
                    auth = new OAuth2Authenticator(
                        clientId: ad.ClientId,
                        clientSecret: ad.ClientSecret,
                        scope: "https://www.googleapis.com/auth/userinfo.email",
                        authorizeUrl: new Uri("https://accounts.google.com/o/oauth2/auth"),
                        redirectUrl: DefaultCallbackUri,
                        accessTokenUrl: new Uri("https://accounts.google.com/o/oauth2/token"),
                        isUsingNativeUI: true);
                    break;

                case "facebook":
                    // Like the secretless generic branch, this case and the microsoft case pass no
                    // secret and no token URL, so the token comes from the authorize redirect.
                    auth = new OAuth2Authenticator(
                        clientId: ad.ClientId,
                        scope: "",
                        authorizeUrl: new Uri("https://m.facebook.com/dialog/oauth/"),
                        redirectUrl: DefaultCallbackUri,
                        isUsingNativeUI: true);
                    break;

                case "twitter":
                    auth = new OAuth1Authenticator(
                        consumerKey: ad.ClientId,
                        consumerSecret: ad.ClientSecret,
                        requestTokenUrl: new Uri("https://api.twitter.com/oauth/request_token"),
                        authorizeUrl: new Uri("https://api.twitter.com/oauth/authorize"),
                        accessTokenUrl: new Uri("https://api.twitter.com/oauth/access_token"),
                        callbackUrl: DefaultCallbackUri,
                        isUsingNativeUI: true);
                    break;

                case "microsoft":
                    auth = new OAuth2Authenticator(
                        clientId: ad.ClientId,
                        scope: "bingads.manage",
                        authorizeUrl: new Uri("https://login.live.com/oauth20_authorize.srf?client_id=myid&scope=bingads.manage&response_type=token&redirect_uri=https://login.live.com/oauth20_desktop.srf"),
                        redirectUrl: DefaultCallbackUri,
                        isUsingNativeUI: true);
                    break;

                case "linkedin":
                    auth = new OAuth2Authenticator(
                        clientId: ad.ClientId,
                        clientSecret: ad.ClientSecret,
                        scope: "",
                        authorizeUrl: new Uri("https://www.linkedin.com/uas/oauth2/authorization"),
                        redirectUrl: DefaultCallbackUri,
                        accessTokenUrl: new Uri("https://www.linkedin.com/uas/oauth2/accessToken"),
                        isUsingNativeUI: true);
                    break;

                case "github":
                    auth = new OAuth2Authenticator(
                        clientId: ad.ClientId,
                        clientSecret: ad.ClientSecret,
                        scope: "",
                        authorizeUrl: new Uri("https://github.com/login/oauth/authorize"),
                        redirectUrl: DefaultCallbackUri,
                        accessTokenUrl: new Uri("https://github.com/login/oauth/access_token"),
                        isUsingNativeUI: true);
                    break;

                case "flickr":
                    auth = new OAuth2Authenticator(
                        clientId: ad.ClientId,
                        clientSecret: ad.ClientSecret,
                        scope: "",
                        authorizeUrl: new Uri("https://www.flickr.com/services/oauth/request_token"),
                        redirectUrl: DefaultCallbackUri,
                        accessTokenUrl: new Uri("http://www.flickr.com/services/oauth/access_token"),
                        isUsingNativeUI: true);
                    break;

                case "yahoo":
                    auth = new OAuth2Authenticator(
                        clientId: ad.ClientId,
                        clientSecret: ad.ClientSecret,
                        scope: "",
                        authorizeUrl: new Uri("https://api.login.yahoo.com/oauth2/request_auth"),
                        redirectUrl: DefaultCallbackUri,
                        accessTokenUrl: new Uri("https://api.login.yahoo.com/oauth2/get_token"),
                        isUsingNativeUI: true);
                    break;
            }

            if (auth == null)
            {
                throw MobileException.CreateError("Unknown auth provider: " + ad.Provider);
            }

            // RunContinuationsAsynchronously keeps the code after the await from running inline
            // inside the Completed handler on the dispatcher thread.
            TaskCompletionSource<AuthData> tcs = new TaskCompletionSource<AuthData>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The presenter is created and started through SmartDispatcher rather than on the
            // calling thread. The caller is not blocked, because it simply awaits the task.
            SmartDispatcher.BeginInvoke(() =>
            {
                OAuthLoginPresenter presenter = new OAuthLoginPresenter();

                // The handler is attached before Login is called, so the completion event cannot
                // be missed.
                presenter.Completed += (sender, eventArgs) =>
                {
                    try
                    {
                        if (eventArgs.IsAuthenticated)
                        {
                            var props = eventArgs.Account.Properties;

                            // Both keys are read with the dictionary indexer. If either key is
                            // absent, the indexer throws, the catch below logs the exception and
                            // the caller receives null.
                            AuthData result = new AuthData
                            {
                                Token = props["oauth_token"],
                                TokenSecret = props["oauth_token_secret"]
                            };

                            // user_id and screen_name are optional and are copied only when
                            // present.
                            if (props.ContainsKey("user_id"))
                            {
                                result.UserId = props["user_id"];
                            }

                            if (props.ContainsKey("screen_name"))
                            {
                                result.ScreenName = props["screen_name"];
                            }

                            tcs.SetResult(result);
                            // Returning here skips the null result below. Without it, SetResult
                            // would run twice on the same task and throw.
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Auth error");
                    }
                    // Reached when the user cancels or is not authenticated, and after any
                    // exception. The caller sees null instead of an exception.
                    tcs.SetResult(null);
                };

                presenter.Login(auth);

            }, false);

            return await tcs.Task;
        }
    }
}
