/*
 * Feeds pre-rendered commercial print pages to WPF printing at a fixed paper size. Each requested
 * page is drawn into a new visual and scaled down uniformly when it is larger than the paper.
 * Pages smaller than the paper are never enlarged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Almefen.Desktop.Printing;
using Almefen.Desktop.Resources;

namespace Almefen.Desktop.Views
{
    public sealed class CommercialPaginator : DocumentPaginator
    {
        private readonly IReadOnlyList<CommercialPrintPage> pages;
        private readonly Size paper;
        public CommercialPaginator(IReadOnlyList<CommercialPrintPage> pages, Size paper)
        {
            // Rejects zero, negative or NaN paper sizes, which would make the scale ratio in
            // GetPage meaningless.
            if (paper.Width <= 0 || paper.Height <= 0 || double.IsNaN(paper.Width) || double.IsNaN(paper.Height)) throw new ArgumentException("PrintPaperInvalid");
            this.pages = pages;
            this.paper = paper;
        }
        public override bool IsPageCountValid { get { return true; } }
        public override int PageCount { get { return pages.Count; } }
        /// <summary>
        /// The page size is fixed by the constructor, and values assigned here are discarded.
        /// </summary>
        public override Size PageSize { get { return paper; } set { } }
        public override IDocumentPaginatorSource Source { get { return null; } }
        public override DocumentPage GetPage(int number)
        {
            // Out-of-range numbers yield the framework's Missing page instead of throwing.
            if (number < 0 || number >= pages.Count) return DocumentPage.Missing;
            var page = pages[number];
            // Capped at 1, so pages only shrink. Example: paper 800×1000 and page 1000×1000 give
            // min(1, min(0.8, 1.0)) = 0.8.
            var ratio = Math.Min(1, Math.Min(paper.Width / page.Size.Width, paper.Height / page.Size.Height));
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                context.PushTransform(new ScaleTransform(ratio, ratio));
                context.DrawDrawing(page.Visual.Drawing);
                context.Pop();
            }
            return new DocumentPage(drawing, paper, new Rect(new Point(), paper), new Rect(new Point(), paper));
        }
    }
}
