/*
 * Replaces a file only after its new content has been written to disk and checked. The bytes go to
 * a uniquely named temporary file beside the target, are flushed, read back and passed to the
 * caller's verify callback, and only then swapped in. The finally block removes the temporary file
 * if any step fails.
 */
namespace Licensing
{
    internal static class AtomicFile
    {
        public static void WriteVerified(string path, byte[] data, System.Func<byte[], bool> verify)
        {
            var directory = System.IO.Path.GetDirectoryName(path);
            // GetDirectoryName gives null for a root path.
            if (directory == null) throw new System.IO.IOException(Resources.StringTable.GetString32());

            System.IO.Directory.CreateDirectory(directory);
            // The Guid keeps the temporary name unique, so CreateNew does not collide with
            // leftovers.
            var tempPath = System.IO.Path.Combine(directory,
                Resources.StringTable.GetString33() + System.IO.Path.GetFileName(path) + Resources.StringTable.GetString33()
                + System.Guid.NewGuid().ToString(Resources.StringTable.GetString34()) + Resources.StringTable.GetString35());
            try
            {
                using (var stream = new System.IO.FileStream(
                    tempPath, System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    stream.Write(data);
                    stream.Flush(true);
                }

                // The callback checks the bytes read back from disk, not the array passed in.
                if (!verify(System.IO.File.ReadAllBytes(tempPath)))
                    throw new System.IO.IOException(Resources.StringTable.GetString36());

                // File.Replace needs an existing destination, so a new target is moved into place
                // instead.
                if (System.IO.File.Exists(path))
                    System.IO.File.Replace(tempPath, path, null);
                else
                    System.IO.File.Move(tempPath, path);
            }
            finally
            {
                if (System.IO.File.Exists(tempPath))
                    System.IO.File.Delete(tempPath);
            }
        }
    }
}
