/*
 * Notifies a remote analyzer gateway that a study's files were uploaded, by sending a GET to its
 * NotifyUpload resource with the study name and file count as query parameters. GetRestClient
 * reads two things at call time: the gateway base URL from the EnvironmentConfig options, and the
 * bearer token from the HttpHandler held by the shared AppStore. TryNotifyUpload turns every
 * failure into a logged false, whether it is missing configuration, a missing token, a transport
 * exception or a non-success response, so callers only ever see a bool.
 */
using System;
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RestSharp;
using UiPath.TaskMining.Uploader.App.Config;

namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    public class AnalyzerGatewayService : IAnalyzerGatewayService
    {
        private const string FailedToRetrieveEndpointMessage = "Failed to retrieve the Analyzer Gateway URL";
        private const string FailedToRetrieveAccessTokenMessage = "Failed to retrieve access token from app store";
        private const string NotifyUploadResource = "NotifyUpload";
        private const string AuthorizationHeader = "Authorization";

        private readonly ILogger<AnalyzerGatewayService> _logger;
        /// <summary>
        /// Value may be null; GetRestClient treats that as missing configuration and throws, and
        /// TryNotifyUpload then catches the exception.
        /// </summary>
        private readonly IOptionsSnapshot<EnvironmentConfig> _endpoints;
        private readonly AppStore _store;

        public AnalyzerGatewayService(
            ILogger<AnalyzerGatewayService> logger, IOptionsSnapshot<EnvironmentConfig> endpoints, AppStore store)
        {
            _logger = logger;
            _endpoints = endpoints;
            _store = store;
        }

        public bool TryNotifyUpload(string studyName, int uploadedFiles)
        {
            _logger.LogInformation("Notify data upload called, endpoint: " + _endpoints.Value?.AnalyzerGateway);

            try
            {
                RestClient client = GetRestClient();

                // The resource is resolved against the gateway base URL, so study "s1" with 3
                // files becomes NotifyUpload?study=s1&files=3.
                RestRequest request = new RestRequest(NotifyUploadResource, Method.GET);
                request.AddQueryParameter("study", studyName);
                request.AddQueryParameter("files", uploadedFiles.ToString());

                IRestResponse response = client.Execute(request);

                // IsSuccessful is false both for error status codes and for transport failures
                // that RestSharp reports in the response without throwing; in either case the
                // status and body are logged.
                if (!response.IsSuccessful)
                {
                    _logger.LogError($"Failed to notify data upload: {response.StatusCode}, {response.Content}");
                    return false;
                }

                _logger.LogInformation("Data upload notification succeeded");
                return true;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to notify data upload.");
                return false;
            }
        }

        /// <summary>
        /// Builds a fresh client on each call. The configuration check runs before the token check,
        /// so a missing endpoint is reported even when nobody is signed in.
        /// </summary>
        private RestClient GetRestClient()
        {
            if (_endpoints.Value == null)
            {
                _logger.LogError(FailedToRetrieveEndpointMessage);
                throw new Exception(FailedToRetrieveEndpointMessage);
            }

            // A null handler in the store yields a null token and is treated the same as an empty
            // one.
            string accessToken = _store.HttpHandler?.AccessToken;
            if (string.IsNullOrEmpty(accessToken))
            {
                _logger.LogError(FailedToRetrieveAccessTokenMessage);
                throw new Exception(FailedToRetrieveAccessTokenMessage);
            }

            RestClient client = new RestClient(_endpoints.Value.AnalyzerGateway);
            client.AddDefaultHeader(AuthorizationHeader, "Bearer " + accessToken);
            return client;
        }
    }
}
