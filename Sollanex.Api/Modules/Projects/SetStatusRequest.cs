/*
 * Immutable positional record carrying a single ProjectStatus value; equality compares only
 * Status.
 */
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Projects;

public sealed record SetStatusRequest(ProjectStatus Status);
