/*
 * Gets a signed upload URL for a blob with one API call per request against the dataset given at
 * construction, and caches nothing, so each call makes a new request.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;

namespace UiPath.TaskMining.Uploader.Core.Services;

/// <summary>
/// Asks for one upload URL per blob, one request each.
/// </summary>
public class PlainSignedUrlProvider : ISignedUrlProvider
{
    private readonly ISignedUrlApiResource _signedUrlApi;
    private readonly Dataset _dataset;
    private readonly ILogger<PlainSignedUrlProvider> _logger;

    public PlainSignedUrlProvider(ISignedUrlApiResource signedUrlApi, Dataset dataset, ILogger<PlainSignedUrlProvider> logger)
    {
        _signedUrlApi = signedUrlApi;
        _dataset = dataset;
        _logger = logger;
    }

    public async Task<SignedUrl> RequestSignedUrlAsync(string blobPath)
    {
        // The logger may be null; the null-conditional call then skips logging.
        _logger?.LogDebug($"Requesting signed URL for '{blobPath}'");
        var response = await _signedUrlApi.GetSingleSignedUrlForUploadAsync(blobPath, _dataset).ConfigureAwait(false);
        // Returns the response's Data as is, so a response without data gives null.
        return response.Data;
    }
}
