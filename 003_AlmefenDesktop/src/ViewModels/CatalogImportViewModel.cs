/*
 * Drives a catalog import screen in three steps. LoadAsync reads the sheet into a preview table
 * and one CatalogRecord per row, ValidateAsync asks the repository to check those records, and
 * ImportAsync writes them. The busy flag makes every step return false while another is running.
 * The records list and the validated flag are the state shared between the steps. A new load
 * clears both, along with Issues and Imported, so a validation only ever applies to the records of
 * the latest load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Domain.Entities;

namespace Almefen.Desktop.ViewModels;

/// <summary>
/// Reads a catalog sheet, turns each row into a new product and lets the repository validate the
/// whole set before anything is written. Headers name Product properties; "Unit" takes a unit
/// code and "Barcode" a barcode of the base variant. Import runs only after a clean validation of
/// the rows as loaded, and only once.
/// </summary>
public sealed class CatalogImportViewModel : ViewModelBase
{
    private readonly ICatalogRepository repository;
    private readonly ICatalogImportReader reader;
    private readonly ICompanyRepository company;
    private readonly IAppLogger logger;
    /// <summary>
    /// This list is replaced on each load rather than cleared. Validation and import work on it as
    /// it stands.
    /// </summary>
    private List<CatalogRecord> records = new();
    /// <summary>
    /// Only ValidateAsync sets validated, and LoadAsync clears it. Together with Imported, it gates
    /// the import.
    /// </summary>
    private bool busy, validated;
    private string status = "";

    public CatalogImportViewModel(ICatalogRepository repository, ICatalogImportReader reader, ICompanyRepository company, IAppLogger logger)
    {
        this.repository = repository; this.reader = reader; this.company = company; this.logger = logger;
        // CanExecute repeats the guards in ImportAsync. The IsBusy setter calls
        // InvalidateRequerySuggested, so the button state is re-evaluated whenever a step starts
        // or ends.
        ImportCommand = new RelayCommand(async _ => await ImportAsync(), _ => !IsBusy && validated && !Imported);
    }

    public ObservableCollection<string> Issues { get; } = new();
    public DataView Preview { get; private set; }
    public bool IsBusy { get => busy; private set { SetProperty(ref busy, value); CommandManager.InvalidateRequerySuggested(); } }
    public bool Imported { get; private set; }
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public ICommand ImportCommand { get; }

    public async Task<bool> LoadAsync(string path)
    {
        if (IsBusy) return false;
        IsBusy = true; validated = false; Imported = false; Issues.Clear(); records = new();
        try
        {
            // One background task reads the file, fetches the unit lookups and gets the company
            // tax rate. When no company is returned, the tax rate falls back to 0.
            var (table, units, taxRate) = await Task.Run(() => (reader.Read(path), repository.Lookups(CatalogLookupKind.Unit), company.Get()?.DefaultTaxRate ?? 0m));
            var preview = new DataTable();
            foreach (var header in table.Headers) preview.Columns.Add(header);
            foreach (var row in table.Rows)
            {
                // Cells beyond the header count are dropped, so each preview row fits the table's
                // columns.
                preview.Rows.Add(row.Cells.Cast<object>().Take(table.Headers.Count).ToArray());
                // An ArgumentException from Record becomes an issue shown as "line : message", and
                // the row gets no record. Any other exception fails the whole load through the
                // outer catch.
                try { records.Add(Record(table.Headers, row, units, taxRate)); }
                catch (ArgumentException ex) { Issues.Add(row.SourceLine + " : " + ex.Message); }
            }
            // Preview has a plain private setter, so the change notification is raised by hand.
            Preview = preview.DefaultView; RaisePropertyChanged(nameof(Preview));
            Status = "";
            return true;
        }
        catch (Exception ex) { logger.Error("Catalog import read failed.", ex); Status = ex.Message; return false; }
        finally { IsBusy = false; }
    }

    /// <summary>True when every row parsed and the repository reported no message.</summary>
    public async Task<bool> ValidateAsync()
    {
        // Nothing loaded and nothing reported means there is nothing to validate. The method
        // returns false without touching Status.
        if (IsBusy || records.Count == 0 && Issues.Count == 0) return false;
        IsBusy = true;
        try
        {
            // The repository is asked only when every row parsed. Parse issues alone are enough to
            // fail validation.
            if (Issues.Count == 0) foreach (var message in await Task.Run(() => repository.ValidateImport(records))) Issues.Add(message);
            validated = Issues.Count == 0;
            // Status shows the record count on success and the issue count otherwise. For example,
            // 12 clean rows give "12".
            Status = validated ? records.Count.ToString(CultureInfo.CurrentCulture) : Issues.Count.ToString(CultureInfo.CurrentCulture);
            return validated;
        }
        catch (Exception ex) { logger.Error("Catalog import validation failed.", ex); Status = ex.Message; return false; }
        finally { IsBusy = false; }
    }

    public async Task<bool> ImportAsync()
    {
        // These guards cover callers that bypass ImportCommand.
        if (IsBusy || !validated || Imported) return false;
        IsBusy = true;
        try
        {
            int count = await Task.Run(() => repository.Import(records));
            Imported = true; Status = count.ToString(CultureInfo.CurrentCulture);
            return true;
        }
        catch (Exception ex) { logger.Error("Catalog import failed.", ex); Status = ex.Message; return false; }
        finally { IsBusy = false; }
    }

    private static CatalogRecord Record(IReadOnlyList<string> headers, ImportRow row, IReadOnlyList<CatalogLookup> units, decimal taxRate)
    {
        // The nested initializer sets TaxRate on the Product the record already holds. A TaxRate
        // column can later overwrite this default.
        var record = new CatalogRecord { Product = { TaxRate = taxRate } };
        var variant = new VariantRecord { Variant = { IsBase = true } };
        // Cells without a header, and headers without a cell, are ignored.
        for (int i = 0; i < headers.Count && i < row.Cells.Length; i++)
        {
            string header = headers[i].Trim(), text = (row.Cells[i] ?? "").Trim();
            // Unit is matched against unit codes, ignoring case. An unknown code throws with the
            // header text as the message.
            if (header.Equals("Unit", StringComparison.OrdinalIgnoreCase))
                record.Product.UnitId = units.FirstOrDefault(u => string.Equals(u.Code, text, StringComparison.OrdinalIgnoreCase))?.Id ?? throw new ArgumentException(header);
            else if (header.Equals("Barcode", StringComparison.OrdinalIgnoreCase)) { if (text.Length > 0) variant.Barcodes.Add(new Barcode { Value = text }); }
            else
            {
                // Any other header must match a public instance property of Product, ignoring
                // case, or the row fails with the header as the message.
                var property = typeof(Product).GetProperty(header, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)
                    ?? throw new ArgumentException(header);
                if (property.PropertyType == typeof(string)) property.SetValue(record.Product, text);
                else if (property.PropertyType == typeof(decimal))
                    property.SetValue(record.Product, decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) ? number : throw new ArgumentException(header));
                else throw new ArgumentException(header);
            }
        }
        // These are copied after the loop, so the Reference and Designation columns may appear in
        // any order.
        variant.Variant.Reference = record.Product.Reference; variant.Variant.Designation = record.Product.Designation;
        // Barcodes take the product's unit after the loop, even when the Barcode column comes
        // before Unit.
        foreach (var barcode in variant.Barcodes) barcode.UnitId = record.Product.UnitId;
        // Each record gets exactly one variant, the base one.
        record.Variants.Add(variant);
        return record;
    }
}
