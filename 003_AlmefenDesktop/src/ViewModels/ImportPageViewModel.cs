/*
 * Holds small types for the import page: a target field named by key, a column mapping with change
 * notification on its target, and an issue recorded by line and reference.
 */
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels
{
    public sealed class ImportTarget
    {
        public ImportTarget(string key) { Key = key; }
        public string Key { get; }
        /// <summary>
        /// An empty key shows the ignore text; a key such as "Name" is looked up as "Import_Name".
        /// </summary>
        public string Name { get { return Text.Get(Key.Length == 0 ? "ImportIgnore" : "Import_" + Key); } }
    }

    public sealed class ImportMapping : ViewModelBase
    {
        private ImportTarget target;
        public int Column { get; set; }
        public string Header { get; set; }
        public ImportTarget Target { get => target; set => SetProperty(ref target, value); }
    }

    public sealed class ImportIssue
    {
        public int Line { get; set; }
        public string Reference { get; set; }
        public string Message { get; set; }
    }
}
