namespace Sollanex.Api.Infrastructure;

/// <summary>
/// Answers "who is this user" for the rest of the server.
/// </summary>
public interface IUserContext
{
    /// <summary>The display name of the current user.</summary>
    string Name { get; }
}

/// <summary>
/// Development implementation. The name comes from configuration, so the same
/// binary can run under different user names without a rebuild.
/// </summary>
public sealed class DevelopmentUserContext(IConfiguration config) : IUserContext
{
    /// <summary>
    /// When the setting is absent, the fixed fallback name is used, so Name is never null.
    /// </summary>
    public string Name { get; } = config["Development:UserName"] ?? "Local developer";
}
