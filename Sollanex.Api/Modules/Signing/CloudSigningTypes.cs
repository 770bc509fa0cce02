/*
 * Records describe a cloud signing request, made of a title, signers, fields placed on pages, and
 * a PDF given only by its SHA-256 hash and size, plus an upload target.
 */
namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// One signer, as the cloud platform knows them.
/// </summary>
public sealed record CloudSignerInput(string Id, string Name, string Email);

public sealed record CloudFieldInput(string Id, string SignerId, int Page, double X, double Y, double Width, double Height);

public sealed record CloudPdfInput(string Sha256, long Size);

public sealed record NewCloudRequest(
    string Title,
    IReadOnlyList<CloudSignerInput> Signers,
    IReadOnlyList<CloudFieldInput> Fields,
    CloudPdfInput Pdf);

/// <summary>
/// Headers is a mutable dictionary, so record equality compares it by reference, not by content.
/// </summary>
public sealed record CloudUpload(string Url, string Method, Dictionary<string, string> Headers);
