namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// The cloud that takes a document's signing requests: each call is made for the
/// session of the person signed in.
/// </summary>
public interface ISigningCloud
{
    /// <summary>
    /// Every call except the upload takes the signed-in person's session. The upload goes by the
    /// upload's own details.
    /// </summary>
    Task<CreatedCloudRequest> CreateAsync(string session, NewCloudRequest request, CancellationToken ct);

    Task UploadAsync(CloudUpload upload, byte[] pdf, CancellationToken ct);

    Task<CloudRequestView> SendAsync(string session, string id, CancellationToken ct);

    Task<CloudRequestView> GetAsync(string session, string id, CancellationToken ct);

    Task<CloudRequestView> VoidAsync(string session, string id, CancellationToken ct);

    Task<string> SignedPdfUrlAsync(string session, string id, CancellationToken ct);
}
