/*
 * Holds the path, UTC date text, status and error text of one backup history entry.
 */
using Almefen.Desktop.Resources;

namespace Almefen.Desktop.ViewModels
{
    public sealed class BackupHistoryItem
    {
        public string Path { get; set; }
        public string DateUtc { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
    }
}
