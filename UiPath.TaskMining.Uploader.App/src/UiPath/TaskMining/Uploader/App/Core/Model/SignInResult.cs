/*
 * Outcome of a sign-in, whose values only its static factories set through private setters. A
 * success carries the token handler for later requests. A failure carries a message and leaves
 * Successful false and HttpClientHandler null.
 */
using System;
using IdentityModel.OidcClient;

namespace UiPath.TaskMining.Uploader.App.Core.Model
{
    public class SignInResult
    {
        public bool Successful { get; private set; }

        public string ErrorMessage { get; private set; }

        public Exception Exception { get; private set; }

        /// <summary>
        /// Adds the access token to each request and refreshes it when the service refuses it.
        /// </summary>
        public RefreshTokenDelegatingHandler HttpClientHandler { get; private set; }

        public static SignInResult Success(RefreshTokenDelegatingHandler httpClientHandler) =>
            new SignInResult { Successful = true, HttpClientHandler = httpClientHandler };

        public static SignInResult Failed(string errorMessage) =>
            new SignInResult { ErrorMessage = errorMessage };

        /// <summary>
        /// Unlike the other Failed overload, this one also keeps the exception that caused the
        /// failure.
        /// </summary>
        public static SignInResult Failed(Exception exception, string errorMessage) =>
            new SignInResult { Exception = exception, ErrorMessage = errorMessage };
    }
}
