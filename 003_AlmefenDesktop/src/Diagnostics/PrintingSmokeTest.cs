/*
 * Checks the printing settings page and the commercial document renderer. On the page, a new
 * template must be dirty and must discard back to the four existing templates. A custom A5
 * template with mixed-script footer text is then saved and made default. A validated invoice from
 * the repository is opened in the preview window. Built fixtures are then written as PDF, per-page
 * PNG and a JSON summary for each standard template, for an ar-DZ UI culture and for a 45-line
 * document that must span at least three pages, and builder totals are compared with the fixture.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Printing;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;
using Almefen.Domain.BusinessRules;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Printing;
using Almefen.Infrastructure.Reports;

namespace Almefen.Desktop.Diagnostics;

internal static class PrintingSmokeTest
{
    public static async Task RunAsync(
        MainWindow owner,
        MainWindowViewModel shell,
        ISalesRepository sales,
        IPrintingService printing,
        IAppLogger logger,
        string workspace,
        string directory)
    {
        shell.NavigateCommand.Execute("settings/printing");
        // Awaiting an empty dispatcher callback lets the settings page be created and bound before
        // its templates are counted.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(static () => { });
        if (shell.CurrentPage is not Desktop.ViewModels.PrintingPageViewModel page ||
            page.Templates.Count < 4)
            throw new InvalidOperationException("Printing settings missing.");
        page.NewCommand.Execute(null);
        Require(page.IsDirty, "New template must be unsaved.");
        page.ResetCommand.Execute(null);
        // ResetCommand must drop the unsaved new template, leaving exactly four templates and no
        // pending changes.
        Require(!page.IsDirty && page.Templates.Count == 4, "New template discard failed.");
        page.NewCommand.Execute(null);
        page.Name = "Modèle de vérification";
        page.Paper = PrintPaper.A5;
        page.Margin = "8";
        page.Font = "11";
        page.Accent = "#224E78";
        page.Header = "EXEMPLE - Données fictives";
        page.Footer = "Merci pour votre confiance. النموذج للتجربة فقط";
        page.Save();
        Require(
            page.Templates.Any(t => t.Name == "Modèle de vérification"),
            "Custom template save failed: " + page.Status);
        page.DefaultCommand.Execute(null);
        FirstRunSmokeTest.Capture(
            owner,
            Path.Combine(directory, "printing-settings.png"));
        // First throws if the first 50 search results hold no validated invoice, so one must
        // already be stored.
        var saved = sales.Search(
            SalesKind.Invoice,
            new SalesFilter { State = DocumentState.Validated },
            new PageRequest(1, 50)).Items.First();
        var preview = new CommercialPreviewWindow(
            sales,
            printing,
            SalesKind.Invoice,
            saved.Id,
            workspace,
            logger)
        {
            Owner = owner
        };
        preview.Show();
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(
            static () => { });
        Require(preview.PageCount > 0, "Commercial preview empty.");
        FirstRunSmokeTest.Capture(
            preview,
            Path.Combine(directory, "printing-preview.png"));
        preview.Close();
        // One output set per standard template, named invoice- followed by the template's paper
        // value.
        foreach (var template in PrintTemplate.Standards)
            Write(Fixture(7), template, workspace, directory, "invoice-" + template.Paper);
        // The UI culture is set to ar-DZ only for the Arabic render and restored in finally even
        // if rendering throws.
        var oldCulture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("ar-DZ");
            var arabic = Fixture(7);
            // Company and party snapshots are JSON text kept on the document, so the Arabic
            // fixture replaces that text and each line designation, keeping each line's Position
            // as its suffix.
            arabic.CompanySnapshot =
                "{\"LegalName\":\"شركة تجريبية - مثال فقط\",\"Address\":\"الجزائر، شارع تجريبي\",\"NIF\":\"EXEMPLE-NIF\"}";
            arabic.PartySnapshot =
                "{\"Name\":\"عميل تجريبي\",\"Address\":\"عنوان محفوظ في المستند\"}";
            foreach (var line in arabic.Lines)
                line.DesignationSnapshot = "منتج تجريبي باللغة العربية · " + line.Position;
            Write(
                arabic,
                PrintTemplate.Standards[0],
                workspace,
                directory,
                "invoice-arabic-A4");
        }
        finally
        {
            CultureInfo.CurrentUICulture = oldCulture;
        }
        // A designation of 35 repeats of one sentence and 25 note lines on 45 lines force page
        // breaks; Write returns the page count, which must be at least 3.
        var longDocument = Fixture(45);
        longDocument.Lines[0].DesignationSnapshot = string.Join(
            " ",
            Enumerable.Repeat("Désignation longue conservée intégralement", 35));
        longDocument.Notes = string.Join(
            "\n",
            Enumerable.Range(1, 25).Select(i => "Note " + i + " : texte long sans suppression."));
        Require(
            Write(
                longDocument,
                PrintTemplate.Standards[0],
                workspace,
                directory,
                "invoice-multipage-A4") >= 3,
            "Long document did not paginate.");
        // The built document total must equal the sum of line totals, and the tax breakdown must
        // add up to the fixture's document tax.
        var services = PrintDocumentBuilder.Build(longDocument);
        Require(
            services.Document.Total == longDocument.Lines.Sum(l => l.Total) &&
                services.Taxes.Sum(t => t.Tax) == longDocument.Tax,
            "Print totals mismatch.");
        // Sets standard-A4 as default, replacing the default chosen with DefaultCommand above.
        printing.SetDefault("standard-A4");
        shell.NavigateCommand.Execute("dashboard/home");
    }

    private static SalesDocument Fixture(int count)
    {
        var lines = Enumerable.Range(1, count).Select(i => new SalesCalculationLine
        {
            Quantity = i % 3 + 1,
            UnitPrice = 12.345m + i,
            DiscountRate = 5,
            TaxRate = i % 2 == 0 ? 9 : 19
        }).ToList();
        // Calculate sets the Subtotal, Discount, Tax and Total that are read from each calculation
        // line below.
        SalesCalculator.Calculate(lines, 2, 2);
        var document = new SalesDocument
        {
            Kind = SalesKind.Invoice,
            Id = 16,
            Number = "EXEMPLE-16-001",
            Currency = "DZD",
            CurrencyDecimals = 2,
            State = DocumentState.Validated,
            DocumentDate = new DateTime(2026, 10, 4),
            DueDate = new DateTime(2026, 11, 4),
            CompanySnapshot =
                "{\"LegalName\":\"ALMEFEN - ENTREPRISE FICTIVE\",\"Address\":\"Rue de démonstration, Alger\",\"Phone\":\"Téléphone de test\",\"NIF\":\"EXEMPLE-NIF\",\"RC\":\"EXEMPLE-RC\"}",
            PartySnapshot =
                "{\"Name\":\"CLIENT FICTIF\",\"Address\":\"Adresse historique de vérification\"}",
            Notes = "EXEMPLE DE VERIFICATION - Aucune opération commerciale réelle."
        };
        // Lines are copied in order with Position and Id starting at 1 and a three-digit
        // reference, so the seventh line is EX-007.
        for (var i = 0; i < count; i++)
        {
            var line = lines[i];
            document.Lines.Add(new SalesLine
            {
                Position = i + 1,
                Id = i + 1,
                ReferenceSnapshot = "EX-" + (i + 1).ToString("000"),
                DesignationSnapshot = "Article de vérification " + (i + 1),
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                TaxRate = line.TaxRate,
                Subtotal = line.Subtotal,
                Discount = line.Discount,
                Tax = line.Tax,
                Total = line.Total
            });
        }
        // Document amounts are plain sums of the line amounts, which is what the total and tax
        // checks in RunAsync compare against.
        document.Subtotal = document.Lines.Sum(l => l.Subtotal);
        document.Discount = document.Lines.Sum(l => l.Discount);
        document.Tax = document.Lines.Sum(l => l.Tax);
        document.Total = document.Lines.Sum(l => l.Total);
        return document;
    }

    /// <summary>
    /// Renders document with template, writes all rasterised pages to name.pdf and each page to
    /// name-N.png with N from 1, then returns the page count.
    /// </summary>
    private static int Write(
        SalesDocument document,
        PrintTemplate template,
        string workspace,
        string directory,
        string name)
    {
        var renderer = new CommercialDocumentRenderer(
            PrintDocumentBuilder.Build(document),
            template,
            workspace);
        var pages = renderer.Build();
        using (var output = File.Create(Path.Combine(directory, name + ".pdf")))
            RasterReportPdf.Write(
                output,
                CommercialDocumentRenderer.Raster(pages));
        for (var page = 0; page < pages.Count; page++)
        {
            // Each page is rasterised on its own, and its Jpeg bytes are decoded and re-encoded as
            // PNG; OnLoad reads the whole image before the memory stream is disposed.
            var png = CommercialDocumentRenderer.Raster(new[] { pages[page] }).Single();
            using var stream = new MemoryStream(png.Jpeg);
            var frame = BitmapFrame.Create(
                stream,
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(frame);
            using var image = File.Create(
                Path.Combine(directory, name + "-" + (page + 1) + ".png"));
            encoder.Save(image);
        }
        // The JSON summary holds the totals, line count, page count and paper. Width converts
        // first-page device-independent pixels to millimetres at 96 per inch, or 96 / 25.4 ≈ 3.78
        // px per mm, so 794 px gives about 210 mm.
        File.WriteAllText(
            Path.Combine(directory, name + ".json"),
            JsonConvert.SerializeObject(new
            {
                document.Total,
                document.Subtotal,
                document.Discount,
                document.Tax,
                document.Lines.Count,
                Pages = pages.Count,
                Width = pages[0].Size.Width / (96 / 25.4),
                Paper = template.Paper.ToString()
            }));
        return pages.Count;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
