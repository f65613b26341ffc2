/*
 * Derives every folder of one company workspace from a local application data root and a workspace
 * identifier. Workspace folders go under root\Almefen\Workspaces\<id>, beside a shared
 * root\Almefen\Installation folder. CreateDefault takes the identifier from a text file in that
 * Installation folder, and EnsureDirectories creates the folders on disk.
 */
using Almefen.Application.Contracts; using System;
using System.IO; using System.Text.RegularExpressions;

namespace Almefen.Infrastructure.Files {
    public sealed class ApplicationPaths : IApplicationPaths {
        public string WorkspaceDirectory { get; }
        /// <summary>
        /// Each subfolder path is recombined from WorkspaceDirectory on every read.
        /// </summary>
        public string DataDirectory => Path.Combine(WorkspaceDirectory, "Data");
        public string AssetsDirectory => Path.Combine(WorkspaceDirectory, "Assets");
        public string TemplatesDirectory => Path.Combine(WorkspaceDirectory, "Templates");
        public string SettingsDirectory => Path.Combine(WorkspaceDirectory, "Settings");
        public string LogsDirectory => Path.Combine(WorkspaceDirectory, "Logs");
        public string InstallationDirectory { get; }

        public ApplicationPaths(string localApplicationData, string workspaceId) {
            if (string.IsNullOrWhiteSpace(localApplicationData) || !Path.IsPathRooted(localApplicationData))
                throw new ArgumentException("An absolute local application data path is required.", nameof(localApplicationData));
            if (string.IsNullOrWhiteSpace(workspaceId))
                throw new ArgumentException("A workspace identifier is required.", nameof(workspaceId));
            // Only ASCII letters, digits and hyphens are accepted, so the identifier cannot hold
            // separators or dots and stays a single folder name under Workspaces. For example,
            // "company-ab12" passes and "../x" throws.
            foreach (char c in workspaceId)
                if (!(c >= 'a' && c <= 'z') &&
                    !(c >= 'A' && c <= 'Z') &&
                    !(c >= '0' && c <= '9') && c != '-')
                    throw new ArgumentException(
                        "Workspace identifiers accept letters, digits and hyphens only.",
                        nameof(workspaceId));
            // GetFullPath normalises the root before the Almefen folder is appended.
            string root=Path.Combine(Path.GetFullPath(localApplicationData),"Almefen");
            WorkspaceDirectory = Path.Combine(root, "Workspaces", workspaceId);
            InstallationDirectory = Path.Combine(root, "Installation");
        }

        public static ApplicationPaths CreateDefault() {
            string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string state=Path.Combine(local,"Almefen","Installation","active-company.txt");
            // When the file is missing, the "default" workspace is used. Trim removes surrounding
            // whitespace such as a trailing newline.
            string id=File.Exists(state) ? File.ReadAllText(state, System.Text.Encoding.UTF8).Trim() : "default";
            // This check is stricter than the constructor's: only "default" or "company-" followed
            // by exactly 32 lowercase hex digits is accepted, so uppercase hex throws.
            if(!Regex.IsMatch(id,"^(default|company-[a-f0-9]{32})$"))throw new InvalidDataException("OrganizationRegistryInvalid");
            return new ApplicationPaths(local,id);
        }

        public void EnsureDirectories() {
            // CreateDirectory does nothing for folders that already exist, so repeated calls are
            // harmless.
            foreach (string directory in new[]{DataDirectory,AssetsDirectory,TemplatesDirectory,SettingsDirectory,LogsDirectory,InstallationDirectory})
                Directory.CreateDirectory(directory);
        }
    }
}
