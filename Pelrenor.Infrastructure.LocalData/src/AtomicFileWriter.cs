/*
 * Writes a byte buffer to a file so the destination holds either its old content or the complete
 * new content. The bytes first go to a uniquely named temporary file in the same directory and are
 * flushed to disk. That file then replaces the destination, or is renamed to it, in one step.
 */
namespace Pelrenor.Infrastructure.LocalData;

using System.IO;

internal static class AtomicFileWriter
{
    public static async Task WriteAsync(
        string destinationPath,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(destinationPath)
            ?? throw new InvalidOperationException("目标文件没有父目录。");
        Directory.CreateDirectory(directory);
        // The dot prefix and a hyphen-free GUID give a unique sibling name, so the final rename
        // stays within one directory.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // CreateNew fails rather than overwriting an existing file, and WriteThrough with the
            // later Flush(true) pushes the bytes to disk before the swap.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            // Checked before the swap, so a cancellation here leaves the destination untouched and
            // the finally block removes the temporary file.
            cancellationToken.ThrowIfCancellationRequested();
            // Replace needs an existing destination and Move without overwrite fails on one, so
            // the branch picks whichever applies; no backup copy is kept.
            if (File.Exists(destinationPath))
            {
                File.Replace(temporaryPath, destinationPath, destinationBackupFileName: null);
                return;
            }

            File.Move(temporaryPath, destinationPath);
        }
        finally
        {
            // After a successful swap the temporary file no longer exists, so this only removes
            // one left by a failure or cancellation.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
