using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Sollanex.Core.Data;

/// <summary>Recognises database errors by kind.</summary>
public static class DbErrors
{
    /// <summary>
    /// SQLITE_CONSTRAINT is the primary code shared by all constraint failures (unique, foreign
    /// key, not null, check), so the message is also checked for "UNIQUE".
    /// </summary>
    private const int SqliteConstraint = 19;

    /// <summary><c>true</c> when the update failed on a unique constraint.</summary>
    public static bool IsUniqueViolation(DbUpdateException ex) =>
        ex.InnerException is SqliteException inner
        && inner.SqliteErrorCode == SqliteConstraint
        && inner.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase);
}
