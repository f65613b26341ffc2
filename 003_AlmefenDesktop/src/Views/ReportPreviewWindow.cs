/*
 * Previews a report page by page and prints it. A ReportPaginator built from the snapshot and
 * export info renders each page. ShowPage draws the chosen page into an image, and the toolbar
 * steps the page index or prints. Printing wraps the same paginator in ScaledPaginator, which fits
 * each page to the printer's printable area. The window stays open while printing and disposes the
 * paginator once it is closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Almefen.Application.Contracts;
using Almefen.Desktop.Reports;
using Almefen.Desktop.Resources;
using Almefen.Infrastructure.Reports;

namespace Almefen.Desktop.Views;

public sealed class ReportPreviewWindow : Window
{
    private readonly ReportPaginator paginator;
    private readonly Image image = new() { Width = 1122.52, Height = 793.70, Stretch = Stretch.Uniform };
    private readonly TextBlock label = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(18, 0, 18, 0)
    };
    private int page;
    /// <summary>
    /// Set only while PrintDocument runs; the Closing handler checks it.
    /// </summary>
    private bool printing;

    public int PageCount => paginator.PageCount;

    public ReportPreviewWindow(IReportSnapshot snapshot, ReportExportInfo info)
    {
        Title = Text.Get("ReportPreview");
        Width = 1190;
        Height = 880;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, typeof(Window));
        paginator = new ReportPaginator(snapshot, info);

        var root = new DockPanel { Margin = new(20) };
        root.SetResourceReference(Panel.BackgroundProperty, "Background");
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 16) };
        DockPanel.SetDock(toolbar, Dock.Top);
        var previous = new Button { Content = Text.Get("CatalogPrevious") };
        previous.Click += (_, __) => ShowPage(page - 1);
        var next = new Button { Content = Text.Get("CatalogNext") };
        next.Click += (_, __) => ShowPage(page + 1);
        var print = new Button { Content = Text.Get("ReportPrint"), Margin = new(24, 0, 0, 0) };
        print.Click += (_, __) => Print();
        toolbar.Children.Add(previous);
        toolbar.Children.Add(label);
        toolbar.Children.Add(next);
        toolbar.Children.Add(print);
        root.Children.Add(toolbar);
        root.Children.Add(new ScrollViewer
        {
            Content = image,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = root;
        // With zero pages ShowPage returns at once, leaving the image and label empty.
        ShowPage(0);
        Closing += (_, e) => { if (printing) e.Cancel = true; };
        Closed += (_, __) => paginator.Dispose();
    }

    public void ShowPage(int number)
    {
        // Out-of-range numbers are ignored, so Previous on the first page and Next on the last do
        // nothing.
        if (number < 0 || number >= paginator.PageCount) return;
        page = number;
        // The cast requires the paginator to render pages as DrawingVisual; its Drawing is wrapped
        // so the Image can show it.
        var drawing = (DrawingVisual)paginator.GetPage(page).Visual;
        image.Source = new DrawingImage(drawing.Drawing);
        label.Text = $"{Text.Get("ReportPage")} {page + 1} / {paginator.PageCount}";
    }

    private void Print()
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // A cancelled dialog returns false and nothing is printed.
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        printing = true;
        try
        {
            dialog.PrintDocument(new ScaledPaginator(paginator,
                new(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight)), Title);
        }
        finally
        {
            // Cleared in finally so a failed print does not leave the window unclosable.
            printing = false;
        }
    }

    /// <summary>
    /// Presents the report paginator at paper size without changing it.
    /// </summary>
    private sealed class ScaledPaginator : DocumentPaginator
    {
        private readonly ReportPaginator source;
        private readonly Size paper;

        public ScaledPaginator(ReportPaginator source, Size paper)
        {
            this.source = source;
            this.paper = paper;
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => source.PageCount;
        /// <summary>
        /// Fixed at construction; assignments are ignored.
        /// </summary>
        public override Size PageSize { get => paper; set { } }
        public override IDocumentPaginatorSource Source => source;

        public override DocumentPage GetPage(int number)
        {
            if (number < 0 || number >= PageCount) return DocumentPage.Missing;
            var original = source.GetPage(number);
            // Uniform scale fitting the source page on the paper: a 1000x800 page on 800x1000
            // paper gives min(0.8, 1.25) = 0.8.
            var scale = Math.Min(paper.Width / source.PageSize.Width,
                paper.Height / source.PageSize.Height);
            var visual = new DrawingVisual();
            using var context = visual.RenderOpen();
            context.PushTransform(new ScaleTransform(scale, scale));
            context.DrawDrawing(((DrawingVisual)original.Visual).Drawing);
            context.Pop();
            var box = new Rect(new(), paper);
            // Size, bleed box and content box all span the whole paper.
            return new(visual, paper, box, box);
        }
    }
}
