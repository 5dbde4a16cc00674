/*
 * Obtains and caches bearer tokens for three kinds of access, each served by a pair of API
 * clients. RefreshTokenAsync posts a form to the token address with the API key and secret as
 * Basic credentials. It stores the returned token and sets it as the Bearer header of both clients
 * in the pair. A semaphore lets only one refresh run at a time. InvalidateToken drops the cached
 * user tokens, so the next refresh for them fetches new ones.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FennoNo.AllaTia.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    /// <summary>
    /// Gets one token per token kind at the server's auth/token, with the client's API key and
    /// secret, and puts it on that kind's pair of clients. TrustedUser acts for the session's user,
    /// LoginInfo for the credentials the user entered.
    /// </summary>
    public class TokenManager
    {
        private const string TokenAddress = "../auth/token";

        /// <summary>
        /// Index 0 of each pair sends the token request, and both clients get the resulting header.
        /// </summary>
        private readonly Dictionary<TokenType, FennoNoApiClient[]> _clients;
        private readonly Dictionary<TokenType, AccessToken> _tokens = new Dictionary<TokenType, AccessToken>();
        /// <summary>
        /// A semaphore rather than lock, because the refresh awaits while holding it.
        /// </summary>
        private readonly SemaphoreSlim _tokensLock = new SemaphoreSlim(1, 1);

        public TokenManager(FennoNoApiClient ccV2, FennoNoApiClient ccV3, FennoNoApiClient tuV2, FennoNoApiClient tuV3, FennoNoApiClient liV2, FennoNoApiClient liV3)
        {
            _clients = new Dictionary<TokenType, FennoNoApiClient[]>
            {
                [TokenType.ClientCredentials] = new[] { ccV2, ccV3 },
                [TokenType.TrustedUser] = new[] { tuV2, tuV3 },
                [TokenType.LoginInfo] = new[] { liV2, liV3 }
            };
        }

        public async Task RefreshTokenAsync(TokenType type, AuthInfo authInfo = null)
        {
            await _tokensLock.WaitAsync();
            try
            {
                // Entered credentials always get a token of their own.
                if (authInfo == null && _tokens.TryGetValue(type, out var token) && !token.IsExpired)
                {
                    // A cached, unexpired token is reused when no credentials were given, since
                    // its header is already on both clients.
                    return;
                }

                // ClientCredentials sends only this grant, and TrustedUser adds the name of the
                // session's user to it.
                var form = new Dictionary<string, string> { ["grant_type"] = "client_credentials" };
                if (type == TokenType.TrustedUser)
                {
                    form["username"] = SessionManager.CurrentSession.User.Username;
                }
                else if (type == TokenType.LoginInfo)
                {
                    form["grant_type"] = "password";
                    // LoginInfo needs authInfo, and a null one throws here. Card and Pin send only
                    // that value; any other type sends a user name and password.
                    switch (authInfo.Type)
                    {
                        case LoginInfoType.Card:
                            form["card"] = authInfo.Card;
                            break;
                        case LoginInfoType.Pin:
                            form["pin"] = authInfo.Pin;
                            break;
                        default:
                            form["username"] = authInfo.User;
                            form["password"] = authInfo.Pwd;
                            break;
                    }
                }

                var client = _clients[type][0];
                // The address is relative. With a client base address ending in /api/v2/, it
                // resolves to /api/auth/token.
                var request = new HttpRequestMessage(HttpMethod.Post, TokenAddress)
                {
                    Content = new FormUrlEncodedContent(form)
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{UniversalSettings.ApiKey}:{UniversalSettings.ApiSecret}")));
                var response = await client.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                // On failure, the cached token and the client headers stay as they were.
                if (!response.IsSuccessStatusCode)
                {
                    throw new SmartJobManagerApiException(body, response.StatusCode, null);
                }

                token = JsonConvert.DeserializeObject<AccessToken>(body);
                _tokens[type] = token;
                foreach (var pairClient in _clients[type])
                {
                    pairClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessTokenString);
                }
            }
            finally
            {
                _tokensLock.Release();
            }
        }

        /// <summary>
        /// Forgets the tokens that stand for a user.
        /// </summary>
        public void InvalidateToken()
        {
            // Runs without the semaphore and leaves the old Bearer headers on the clients until
            // the next refresh. The ClientCredentials token stays cached.
            _tokens.Remove(TokenType.TrustedUser);
            _tokens.Remove(TokenType.LoginInfo);
        }
    }
}
