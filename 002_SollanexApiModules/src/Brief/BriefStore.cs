using System.Security.Cryptography;

namespace Sollanex.Api.Modules.Brief;

/// <summary>Size and SHA-256 hash of a saved file.</summary>
public sealed record StoredFile(long Size, string Sha256);

/// <summary>
/// Message is in whole megabytes: 52428800 bytes gives "at most 50 MB".
/// </summary>
public sealed class FileTooLargeException(long limit) : Exception($"A file can be at most {limit / 1024 / 1024} MB.");

public sealed class BriefFiles(string root)
{
    /// <summary>
    /// 50 × 1024 × 1024 = 52428800 bytes.
    /// </summary>
    public const long MaxFileSize = 50L * 1024 * 1024;

    public static BriefFiles In(string dataPath) => new(Path.Combine(dataPath, "storage", "briefs"));

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so folder and file names hold no
    /// separators.
    /// </summary>
    string Folder(Guid projectId) => Path.Combine(root, projectId.ToString("N"));

    string PathOf(Guid projectId, Guid attachmentId) => Path.Combine(Folder(projectId), attachmentId.ToString("N"));

    public async Task<StoredFile> SaveAsync(Guid projectId, Guid attachmentId, Stream content, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder(projectId));
        var target = PathOf(projectId, attachmentId);
        // Writing to a side file and moving it into place means a reader never sees a half-written
        // attachment.
        var partial = target + ".part";

        try
        {
            long size = 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true))
            {
                var buffer = new byte[80 * 1024];
                int read;
                while ((read = await content.ReadAsync(buffer, ct)) > 0)
                {
                    size += read;
                    // Checked before writing, so at most MaxFileSize bytes ever reach disk; the
                    // partial file is then removed by the catch.
                    if (size > MaxFileSize) throw new FileTooLargeException(MaxFileSize);
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                // The file is flushed and closed before the move, since a move over an open handle
                // can fail.
                await file.FlushAsync(ct);
            }

            // Overwrite lets a save for an existing id replace the old content in one step.
            File.Move(partial, target, overwrite: true);
            // The hash is lowercase hex of the full content; an empty body gives size 0 and the
            // hash of no data.
            return new StoredFile(size, Convert.ToHexStringLower(hash.GetHashAndReset()));
        }
        catch
        {
            // Runs on cancellation too; File.Delete does not throw when the partial file is
            // absent.
            File.Delete(partial);
            throw;
        }
    }

    public Stream? Open(Guid projectId, Guid attachmentId)
    {
        var path = PathOf(projectId, attachmentId);
        // FileShare.Read lets several downloads of one file run at once.
        return File.Exists(path) ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024, useAsync: true) : null;
    }

    public void Delete(Guid projectId, Guid attachmentId) => File.Delete(PathOf(projectId, attachmentId));

    public void DeleteAll(Guid projectId)
    {
        // Removes every stored file of the project, including leftover partial files.
        if (Directory.Exists(Folder(projectId))) Directory.Delete(Folder(projectId), recursive: true);
    }
}
