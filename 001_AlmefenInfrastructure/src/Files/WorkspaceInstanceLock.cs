/*
 * Holds an exclusive handle on "<workspace>.instance.lock", which sits beside the workspace
 * folder, for as long as the object lives. A second opener of the same workspace sees IsAcquired
 * as false, and Dispose releases the handle.
 */
using System;
using System.IO;

namespace Almefen.Infrastructure.Files {
    public sealed class WorkspaceInstanceLock : IDisposable {
        private FileStream lockFile;

        public WorkspaceInstanceLock(string workspaceDirectory) {
            if (string.IsNullOrWhiteSpace(workspaceDirectory) || !Path.IsPathRooted(workspaceDirectory))
                throw new ArgumentException("An absolute workspace path is required.", nameof(workspaceDirectory));
            // The lock file sits beside the workspace folder rather than inside it, so only the
            // parent folder has to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(workspaceDirectory)));
            string path = Path.GetFullPath(workspaceDirectory) + ".instance.lock";
            // Win32 codes 32 and 33, the sharing and lock violations, mean another process holds
            // the file. Any other IOException propagates to the caller.
            try { lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException exception) when ((exception.HResult & 0xffff) == 32 || (exception.HResult & 0xffff) == 33) { lockFile = null; /* Another instance already owns this organization. */ }
        }

        public bool IsAcquired => lockFile != null;

        public void Dispose() {
            lockFile?.Dispose();
            lockFile = null;
        }
    }
}
