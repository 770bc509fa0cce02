/*
 * Deletes a template the user made, named by its own-<guid> id, after refusing any id the built-in
 * library knows, and writes an audit entry before saving.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Infrastructure;
using Sollanex.Core.Data;

namespace Sollanex.Api.Modules.Templates;

public static partial class OwnTemplateEndpoints
{
    /// <summary>
    /// Deletes a template the user made. The app's built-in templates can't be deleted.
    /// </summary>
    public static async Task<Results<NoContent, NotFound, Conflict<string>>> DeleteAsync(
        string id, SollanexDbContext db, IUserContext user, TimeProvider clock,
        TemplateLibrary library, CancellationToken ct)
    {
        // Checked before the lookup so a built-in id gets a conflict, not a not-found; FindAsync
        // gives null for any id not in the own-<guid> form.
        if (library.Find(id) is not null)
        {
            return TypedResults.Conflict("The app's own templates can't be deleted.");
        }
        var template = await FindAsync(db, id, ct);
        if (template is null)
        {
            return TypedResults.NotFound();
        }

        db.OwnTemplates.Remove(template);
        db.Audit(user.Name, "template.deleted", null, template.Name, clock.GetUtcNow());
        await db.SaveChangesAsync(ct);
        return TypedResults.NoContent();
    }
}
