/*
 * Keeps theme and language preferences in interface.json under the settings directory. Load falls
 * back to defaults, and logs the problem, when the file is missing, oversized, unreadable or
 * invalid. Save validates its input, refuses to overwrite a file in a newer format, and writes
 * through a temporary file that then replaces the old one. Both run under one lock, and
 * futureFormat carries what either has learned about the file's format between calls.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;

namespace Almefen.Infrastructure.Settings
{
    public sealed class InterfacePreferencesStore : IInterfacePreferencesStore
    {
        private readonly string path;
        private readonly IAppLogger logger;
        /// <summary>
        /// Set once a file with FormatVersion above 1 is seen; Load only ever sets it, while Save
        /// recomputes it from the file as long as it is still false.
        /// </summary>
        private bool futureFormat;
        private readonly object gate = new object();

        public InterfacePreferencesStore(IApplicationPaths paths, IAppLogger logger)
        {
            if (paths == null) throw new ArgumentNullException(nameof(paths));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            path = Path.Combine(paths.SettingsDirectory, "interface.json");
        }

        public InterfacePreferences Load()
        {
            lock (gate)
            {
                if (!File.Exists(path)) return new InterfacePreferences();
                try
                {
                    // Files over 64 KiB are treated as invalid before they are read into memory.
                    if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("Interface settings exceed the size limit.");
                    // TypeNameHandling.None ignores embedded type names, and MaxDepth 8 rejects
                    // deeper nesting with a JsonException.
                    var preferences = JsonConvert.DeserializeObject<InterfacePreferences>(File.ReadAllText(path, Encoding.UTF8), new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        MaxDepth = 8
                    });
                    // Flagged before validation, so a newer file still yields defaults here but
                    // blocks a later Save.
                    if (preferences != null && preferences.FormatVersion > 1) futureFormat = true;
                    if (preferences == null || preferences.FormatVersion != 1 || !Enum.IsDefined(typeof(ThemeMode), preferences.Theme) || !ValidLanguage(preferences.Language)) throw new InvalidDataException("Unsupported or invalid interface settings.");
                    return preferences;
                }
                catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is JsonException || exception is UnauthorizedAccessException)
                {
                    LogFailure(exception);
                    return new InterfacePreferences();
                }
            }
        }

        /// <summary>
        /// Only IO and access errors raised by the logger are swallowed.
        /// </summary>
        private void LogFailure(Exception exception)
        {
            try
            {
                logger.Error("Interface preferences could not be read; using the default theme.", exception);
            }
            catch (IOException)
            {
                // A read-only secondary log must not prevent the application from opening.
            }
            catch (UnauthorizedAccessException)
            {
                // Logging is optional for defaultable preference data.
            }
        }

        public void Save(InterfacePreferences preferences)
        {
            if (preferences == null || preferences.FormatVersion != 1 || !Enum.IsDefined(typeof(ThemeMode), preferences.Theme) || !ValidLanguage(preferences.Language))
                throw new ArgumentException("Invalid interface preferences.", nameof(preferences));
            lock (gate)
            {
                // A file that cannot be parsed leaves futureFormat false and is overwritten; an
                // oversized file makes Save throw.
                if (File.Exists(path) && !futureFormat)
                {
                    if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("Interface settings exceed the size limit.");
                    try
                    {
                        var current = JsonConvert.DeserializeObject<InterfacePreferences>(File.ReadAllText(path, Encoding.UTF8), new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.None,
                            MaxDepth = 8
                        });
                        futureFormat = current != null && current.FormatVersion > 1;
                    }
                    catch (JsonException) { }
                }
                if (futureFormat) throw new InvalidOperationException("A newer preferences format must not be overwritten.");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A random name opened with CreateNew never writes into an existing file.
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    {
                        writer.Write(JsonConvert.SerializeObject(preferences, Formatting.Indented));
                        writer.Flush();
                        // Flush(true) also asks the operating system to write its file buffers to
                        // disk before the swap.
                        stream.Flush(true);
                    }
                    // File.Replace swaps the new file in and keeps the prior one as
                    // interface.json.previous.
                    if (File.Exists(path)) File.Replace(temporary, path, path + ".previous");
                    else File.Move(temporary, path);
                }
                finally
                {
                    // Removes the temporary file only when the swap did not consume it, for
                    // example after a write failure.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Codes must match exactly and with the same case: en passes, while EN and null do not.
        /// </summary>
        private static bool ValidLanguage(string value) =>
            string.Equals(value, "fr", StringComparison.Ordinal) ||
            string.Equals(value, "ar", StringComparison.Ordinal) ||
            string.Equals(value, "en", StringComparison.Ordinal);
    }
}
