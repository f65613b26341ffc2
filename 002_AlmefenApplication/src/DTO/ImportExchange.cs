/*
 * An imported sheet with its name, its header texts and its data rows. Each row keeps its source
 * line number beside its raw cell strings.
 */
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    public sealed class ImportTable
    {
        public string SheetName { get; set; }
        public IReadOnlyList<string> Headers { get; set; }
        public IReadOnlyList<ImportRow> Rows { get; set; }
    }

    public sealed class ImportRow
    {
        public int SourceLine { get; set; }
        public string[] Cells { get; set; }
    }
}
