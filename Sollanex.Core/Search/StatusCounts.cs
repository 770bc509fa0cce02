/*
 * Immutable record pairing a total count with one count per project status.
 */
using Sollanex.Core.Domain;

namespace Sollanex.Core.Search;

public sealed record StatusCounts(int All, int InProgress, int InReview, int Delivered);
