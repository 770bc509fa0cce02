/*
 * Defines three project stages, each given an explicit, fixed integer value.
 */
namespace Sollanex.Core.Domain;

public enum ProjectStatus
{
    InProgress = 0,
    InReview = 1,
    Delivered = 2
}
