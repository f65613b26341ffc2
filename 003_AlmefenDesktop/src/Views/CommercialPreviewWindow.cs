/*
 * Preview window for one sales document, built entirely in code. It renders the document through a
 * chosen print template into pages, shows them one at a time, and offers printing or PDF export.
 * The template list combines the standard templates with the saved ones, and changing the
 * selection re-renders. Every toolbar action runs through Run, which drops calls made while
 * another is in progress and turns exceptions into a logged status message. Before printing or
 * exporting, CheckCurrent reloads the document and refuses to go on if it changed since the
 * preview was built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Printing;
using Almefen.Desktop.Resources;
using Almefen.Infrastructure.Printing;
using Almefen.Infrastructure.Reports;

namespace Almefen.Desktop.Views
{
    public sealed class CommercialPreviewWindow : Window
    {
        private readonly ISalesRepository sales;
        private readonly IPrintingService printing;
        private readonly SalesKind kind;
        private readonly long id;
        private readonly string workspace;
        private readonly IAppLogger logger;
        /// <summary>
        /// Shows the current page; Uniform stretch keeps its proportions.
        /// </summary>
        private readonly Image image = new Image { Stretch = Stretch.Uniform };
        private readonly ComboBox templates = new ComboBox { Width = 230, DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 14, 0) };
        private readonly TextBlock label = new TextBlock { Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        /// <summary>
        /// The snapshot the preview was rendered from; CheckCurrent compares against it.
        /// </summary>
        private SalesDocument document;
        private IReadOnlyList<CommercialPrintPage> pages;
        private int page;
        /// <summary>
        /// Set by Run; blocks re-entry and window closing.
        /// </summary>
        private bool busy;

        public CommercialPreviewWindow(ISalesRepository sales, IPrintingService printing, SalesKind kind, long id, string workspace, IAppLogger logger)
        {
            this.sales = sales;
            this.printing = printing;
            this.kind = kind;
            this.id = id;
            this.workspace = workspace;
            this.logger = logger;
            Title = Text.Get("PrintPreview");
            Width = 1100;
            Height = 840;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(StyleProperty, typeof(Window));
            var root = new DockPanel { Margin = new Thickness(20) };
            root.SetResourceReference(Panel.BackgroundProperty, "Background");
            var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 15) };
            DockPanel.SetDock(actions, Dock.Top);
            root.Children.Add(actions);
            // Controls appear in the order they are added: template box, Previous, page label,
            // Next, Print, PDF.
            actions.Children.Add(templates);
            // ShowPage ignores out-of-range numbers, so Previous on the first page and Next on the
            // last do nothing.
            Button("CatalogPrevious", delegate { ShowPage(page - 1); });
            actions.Children.Add(label);
            Button("CatalogNext", delegate { ShowPage(page + 1); });
            Button("ReportPrint", Print);
            Button("PrintPdf", delegate
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "PDF (*.pdf)|*.pdf",
                    DefaultExt = ".pdf",
                    FileName = "Almefen-" + kind + "-" + id + ".pdf"
                };
                if (dialog.ShowDialog() == true) Export(dialog.FileName);
            });
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);
            root.Children.Add(new ScrollViewer
            {
                Content = image,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            Content = root;
            var values = new List<PrintTemplate>(PrintTemplate.Standards);
            var selected = printing.Resolve(null);
            // Failures to read saved templates are only traced, so the preview still opens with
            // the standard templates.
            try { values.AddRange(printing.Load().Templates); }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException || e is InvalidDataException || e is JsonException || e is ArgumentException) { System.Diagnostics.Trace.WriteLine(e); }
            // Adds the resolved default if it is missing, so the Single call below always finds
            // exactly one match.
            if (!values.Any(t => t.Id == selected.Id)) values.Add(selected);
            templates.ItemsSource = values;
            templates.SelectedItem = values.Single(t => t.Id == selected.Id);
            templates.SelectionChanged += delegate { Run(Reload); };
            // Called directly rather than through Run, so a missing document throws out of the
            // constructor.
            Reload();
            Closing += delegate(object s, CancelEventArgs e)
            {
                // Keeps the window open while an action is running.
                if (busy) e.Cancel = true;
            };

            // Each button's action goes through Run, so it shares the busy guard and error
            // reporting.
            Button Button(string key, Action action)
            {
                var button = new Button { Content = Text.Get(key), Margin = new Thickness(0, 0, 10, 0) };
                button.Click += delegate { Run(action); };
                actions.Children.Add(button);
                return button;
            }
        }
        public int PageCount { get { return pages.Count; } }
        /// <summary>
        /// Clears the status on success; on failure it logs and shows a generic message, and it
        /// resets busy in either case.
        /// </summary>
        private void Run(Action action)
        {
            if (busy) return;
            busy = true;
            try
            {
                action();
                status.Text = "";
            }
            catch (Exception ex)
            {
                logger.Error("Commercial printing failed.", ex);
                status.Text = Text.Get("PrintFailed");
            }
            finally { busy = false; }
        }
        /// <summary>
        /// Renders the stored document with the selected template and returns to the first page.
        /// </summary>
        private void Reload()
        {
            document = sales.Get(kind, id);
            if (document == null) throw new ArgumentException("PrintDocumentInvalid");
            var template = printing.Resolve(((PrintTemplate)templates.SelectedItem).Id);
            pages = new CommercialDocumentRenderer(PrintDocumentBuilder.Build(document), template, workspace).Build();
            page = 0;
            ShowPage(0);
        }
        /// <summary>
        /// Throws when the document is gone or its revision, state or discarded flag differ from
        /// the snapshot. Otherwise it re-renders from the fresh copy and keeps the current page,
        /// clamped to the new page count.
        /// </summary>
        private void CheckCurrent()
        {
            var current = sales.Get(kind, id);
            var template = printing.Resolve(((PrintTemplate)templates.SelectedItem).Id);
            if (current == null || current.Revision != document.Revision || current.State != document.State || current.IsDiscarded != document.IsDiscarded) throw new InvalidOperationException("PrintDocumentChanged");
            pages = new CommercialDocumentRenderer(PrintDocumentBuilder.Build(current), template, workspace).Build();
            // If the page count drops, for example from 3 to 2 while on page index 2, the view
            // moves to index 1; an empty result gives -1, which ShowPage ignores.
            ShowPage(Math.Min(page, pages.Count - 1));
        }
        public void ShowPage(int number)
        {
            if (number < 0 || number >= pages.Count) return;
            page = number;
            image.Width = pages[page].Size.Width;
            image.Height = pages[page].Size.Height;
            image.Source = new DrawingImage(pages[page].Visual.Drawing);
            label.Text = Text.Get("ReportPage") + " " + (page + 1) + " / " + pages.Count;
        }
        public void Export(string destination)
        {
            CheckCurrent();
            // A unique temporary name beside the target, so a failed write never leaves a partial
            // PDF under the final name.
            var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // CreateNew fails rather than overwrite an existing file.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    RasterReportPdf.Write(stream, CommercialDocumentRenderer.Raster(pages));
                    // Flush(true) forces the bytes to disk before the file is swapped into place.
                    stream.Flush(true);
                }
                // Replace swaps an existing file; Move is used when there is none.
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        private void Print()
        {
            CheckCurrent();
            var dialog = new PrintDialog();
            dialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
            // Paper is sized to the first page's width and the tallest page's height.
            dialog.PrintTicket.PageMediaSize = new PageMediaSize(pages[0].Size.Width, pages.Max(p => p.Size.Height));
            if (dialog.ShowDialog() != true) return;
            // Checks again because the document may have changed while the print dialog was open.
            CheckCurrent();
            dialog.PrintDocument(new CommercialPaginator(pages, new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight)), Title);
        }
    }
}
