/*
 * Signing inputs, a signed-PDF link, and an exception that carries a numeric status alongside its
 * message.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;

namespace Sollanex.Api.Modules.Signing;

public sealed record SignerRequest(string Name, string Email);

public sealed record SignedPdfLink(string Url);

public sealed class SigningRefusal(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}
