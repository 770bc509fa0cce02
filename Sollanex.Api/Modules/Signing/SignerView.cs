namespace Sollanex.Api.Modules.Signing;

/// <summary>One signer as the signing routes answer with it.</summary>
public sealed record SignerView(string Id, string Name, string Email);
