/*
 * WPF view model for editing one catalog product: its form fields, lookups, variants with their
 * attributes, barcodes and prices, unit conversions and images. LoadAsync must finish before any
 * editing, since it fills the collections, builds the working record and sets the flag that
 * enables every edit command. The selected variant's rows are shown in shared collections and
 * written back into that variant before each switch and before each Build. Build copies all form
 * state into the same record instance, which feeds both the JSON baseline used for dirty detection
 * and the draft that SaveAsync saves on a worker thread before raising CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Resources;
using Almefen.Domain.Entities;

namespace Almefen.Desktop.ViewModels;

/// <summary>A product record, its variants, barcodes and commercial rows.</summary>
public sealed class ProductEditorViewModel : ViewModelBase, IInputValidationState
{
    private readonly ICatalogRepository repository;
    private readonly ICompanyRepository company;
    private readonly IAppLogger logger;
    /// <summary>
    /// Base folder that each image's RelativePath is combined with for previews.
    /// </summary>
    private readonly string workspace;
    /// <summary>
    /// Null for a new product; it also chooses the title key and whether LoadAsync reads an
    /// existing record.
    /// </summary>
    private readonly long? id;
    /// <summary>
    /// Working record that Build writes into and returns, so the baseline, the dirty check and the
    /// saved draft all share this one instance.
    /// </summary>
    private CatalogRecord record;
    /// <summary>
    /// JSON of Build taken at the end of a successful load; IsDirty compares the current Build
    /// output against it.
    /// </summary>
    private string original;
    private string status = "";
    /// <summary>
    /// Set only after a successful load; it gates IsEditable and IsDirty and stops LoadAsync from
    /// running twice.
    /// </summary>
    private bool ready;
    private bool busy;
    private bool hasInputErrors;
    /// <summary>
    /// Backing field read directly by SaveVariantRows, so rows can be flushed to the outgoing
    /// variant before the setter replaces it.
    /// </summary>
    private VariantRecord selectedVariant;
    private ProductImage selectedImage;
    private BitmapSource imagePreview;

    /// <summary>Indicates that a visible field has a client validation error.</summary>
    public bool HasInputErrors
    {
        get => hasInputErrors;
        set
        {
            SetProperty(ref hasInputErrors, value);
            // Clearing the flag also clears whatever status text was showing, including an earlier
            // failure message.
            Status = value ? Text.Get("CatalogInputErrors") : "";
            // Makes the save command re-check its can-execute, which depends on this flag.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Editable product fields shown at the top of the form.</summary>
    public ObservableCollection<CompanyField> Fields { get; } = new();

    /// <summary>Selected commercial unit.</summary>
    public CatalogLookup SelectedUnit { get; set; }

    /// <summary>Selected category.</summary>
    public CatalogLookup SelectedCategory { get; set; }

    /// <summary>Selected brand.</summary>
    public CatalogLookup SelectedBrand { get; set; }

    /// <summary>Selected supplier.</summary>
    public CatalogLookup SelectedSupplier { get; set; }

    /// <summary>Commercial product variants.</summary>
    public ObservableCollection<VariantRecord> Variants { get; } = new();

    /// <summary>Selected product variant.</summary>
    public VariantRecord SelectedVariant
    {
        get => selectedVariant;
        set
        {
            // Must run before SetProperty: it stores the displayed rows in the variant that is
            // being left, and running it afterwards would write them into the new variant instead.
            SaveVariantRows();
            SetProperty(ref selectedVariant, value);
            // A null selection empties the three row collections.
            Replace(VariantAttributes, value?.Attributes);
            Replace(Barcodes, value?.Barcodes);
            Replace(Prices, value?.Prices);
        }
    }

    /// <summary>Product attribute rows.</summary>
    public ObservableCollection<AttributeEntry> Attributes { get; } = new();

    /// <summary>Selected product attribute row.</summary>
    public AttributeEntry SelectedAttribute { get; set; }

    /// <summary>Commercial attribute values of the selected variant.</summary>
    public ObservableCollection<AttributeEntry> VariantAttributes { get; } = new();

    /// <summary>Selected variant attribute row.</summary>
    public AttributeEntry SelectedVariantAttribute { get; set; }

    /// <summary>Barcodes of the selected variant.</summary>
    public ObservableCollection<Barcode> Barcodes { get; } = new();

    /// <summary>Selected barcode.</summary>
    public Barcode SelectedBarcode { get; set; }

    /// <summary>Purchase and sale prices of the selected variant.</summary>
    public ObservableCollection<ProductPrice> Prices { get; } = new();

    /// <summary>Selected price row.</summary>
    public ProductPrice SelectedPrice { get; set; }

    /// <summary>Unit conversions of the product.</summary>
    public ObservableCollection<UnitConversion> Conversions { get; } = new();

    /// <summary>Selected conversion row.</summary>
    public UnitConversion SelectedConversion { get; set; }

    /// <summary>Copied product images.</summary>
    public ObservableCollection<ProductImage> Images { get; } = new();

    /// <summary>Selected product image.</summary>
    public ProductImage SelectedImage
    {
        get => selectedImage;
        set
        {
            // A preview is loaded only when the selection actually changes to an image; clearing
            // the selection keeps the previous preview.
            if (SetProperty(ref selectedImage, value) && value is not null)
            {
                TryPreview(Path.Combine(workspace, value.RelativePath));
            }
        }
    }

    /// <summary>Main image preview.</summary>
    public BitmapSource ImagePreview
    {
        get => imagePreview;
        private set => SetProperty(ref imagePreview, value);
    }

    /// <summary>Commercial units.</summary>
    public ObservableCollection<CatalogLookup> Units { get; } = new();

    /// <summary>Categories including an empty no-selection entry.</summary>
    public ObservableCollection<CatalogLookup> Categories { get; } = new();

    /// <summary>Brands including an empty no-selection entry.</summary>
    public ObservableCollection<CatalogLookup> Brands { get; } = new();

    /// <summary>Suppliers including an empty no-selection entry.</summary>
    public ObservableCollection<CatalogLookup> Suppliers { get; } = new();

    /// <summary>Dynamic definitions shown in product and variant rows.</summary>
    public ObservableCollection<CatalogLookup> Definitions { get; } = new();

    /// <summary>Requires lot tracking.</summary>
    public bool TracksLots { get; set; }

    /// <summary>Requires serial numbers.</summary>
    public bool TracksSerialNumbers { get; set; }

    /// <summary>Requires an expiration date.</summary>
    public bool TracksExpiration { get; set; }

    /// <summary>Hides the record from sale while keeping its history.</summary>
    public bool IsArchived { get; set; }

    /// <summary>Locks commands while reading or saving.</summary>
    public bool IsBusy
    {
        get => busy;
        private set
        {
            SetProperty(ref busy, value);
            // IsEditable is computed from busy, so bindings must be told it changed too.
            RaisePropertyChanged(nameof(IsEditable));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Permits edition after loading and outside a save.</summary>
    public bool IsEditable => ready && !IsBusy;

    /// <summary>Status or validation text.</summary>
    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value);
    }

    /// <summary>Window title.</summary>
    public string Title => Text.Get(id.HasValue ? "CatalogEdit" : "CatalogNew");

    /// <summary>True once the product has been saved.</summary>
    public bool WasSaved { get; private set; }

    /// <summary>Save command.</summary>
    public ICommand SaveCommand { get; }

    /// <summary>Adds a commercial variant.</summary>
    public ICommand AddVariantCommand { get; }

    /// <summary>Removes or reactivates the selected commercial variant.</summary>
    public ICommand RemoveVariantCommand { get; }

    /// <summary>Adds a product attribute row.</summary>
    public ICommand AddAttributeCommand { get; }

    /// <summary>Removes the selected product attribute row.</summary>
    public ICommand RemoveAttributeCommand { get; }

    /// <summary>Adds a commercial attribute row.</summary>
    public ICommand AddVariantAttributeCommand { get; }

    /// <summary>Removes the selected commercial attribute row.</summary>
    public ICommand RemoveVariantAttributeCommand { get; }

    /// <summary>Adds a barcode row.</summary>
    public ICommand AddBarcodeCommand { get; }

    /// <summary>Removes the selected barcode row.</summary>
    public ICommand RemoveBarcodeCommand { get; }

    /// <summary>Adds a price row.</summary>
    public ICommand AddPriceCommand { get; }

    /// <summary>Removes the selected price row.</summary>
    public ICommand RemovePriceCommand { get; }

    /// <summary>Adds a unit conversion row.</summary>
    public ICommand AddConversionCommand { get; }

    /// <summary>Removes the selected unit conversion row.</summary>
    public ICommand RemoveConversionCommand { get; }

    /// <summary>Chooses and validates the local main image.</summary>
    public ICommand ChooseImageCommand { get; }

    /// <summary>Removes the selected copied image.</summary>
    public ICommand RemoveImageCommand { get; }

    /// <summary>Closes the requesting view.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Creates a product editor.</summary>
    public ProductEditorViewModel(ICatalogRepository repository,
        ICompanyRepository company, IAppLogger logger, string workspace, long? id)
    {
        this.repository = repository;
        this.company = company;
        this.logger = logger;
        this.workspace = workspace;
        this.id = id;
        // The can-execute mirrors the checks SaveAsync repeats, so saving stays blocked during
        // load or save and while any field shows an input error.
        SaveCommand = new RelayCommand(async p => await SaveAsync(), p => IsEditable && !HasInputErrors);
        AddVariantCommand = EditCommand(() =>
        {
            var variant = new VariantRecord();
            Variants.Add(variant);
            // Selecting the new variant flushes the current rows into the old one and shows the
            // new variant's empty rows.
            SelectedVariant = variant;
        });
        RemoveVariantCommand = new RelayCommand(p =>
        {
            // An Id of 0 marks a variant that was never saved, so it is dropped outright; a saved
            // variant is instead toggled between archived and active.
            if (SelectedVariant.Variant.Id == 0)
            {
                Variants.Remove(SelectedVariant);
                // Selects the first remaining variant, whose rows then fill the shared
                // collections.
                SelectedVariant = Variants.First();
            }
            else
            {
                // Flushes the displayed rows first so the copy made below carries the latest
                // edits.
                SaveVariantRows();
                int index = Variants.IndexOf(SelectedVariant);
                // A JSON round trip gives a separate object; putting it back into the collection
                // raises a replace notification that refreshes the bound list.
                var copy = JsonConvert.DeserializeObject<VariantRecord>(
                    JsonConvert.SerializeObject(SelectedVariant));
                copy.Variant.IsArchived = !copy.Variant.IsArchived;
                Variants[index] = copy;
                SelectedVariant = copy;
            }
        }, p => IsEditable && SelectedVariant is not null && !SelectedVariant.Variant.IsBase);
        AddAttributeCommand = EditCommand(() => AddAttribute(Attributes));
        // A null selection removes nothing, because Remove finds no matching item.
        RemoveAttributeCommand = EditCommand(() => Attributes.Remove(SelectedAttribute));
        AddVariantAttributeCommand = EditCommand(() => AddAttribute(VariantAttributes));
        RemoveVariantAttributeCommand = EditCommand(() => VariantAttributes.Remove(SelectedVariantAttribute));
        // New barcodes default to the selected unit, or to 0 when no unit is selected.
        AddBarcodeCommand = EditCommand(() => Barcodes.Add(new Barcode { UnitId = SelectedUnit?.Id ?? 0 }));
        RemoveBarcodeCommand = EditCommand(() => Barcodes.Remove(SelectedBarcode));
        AddPriceCommand = EditCommand(() => Prices.Add(new ProductPrice
        {
            UnitId = SelectedUnit?.Id ?? 0,
            PriceLevel = Text.Get("CatalogRetail"),
            ValidFrom = DateTime.Today,
        }));
        RemovePriceCommand = EditCommand(() => Prices.Remove(SelectedPrice));
        AddConversionCommand = EditCommand(() => Conversions.Add(new UnitConversion
        {
            FromUnitId = Units.FirstOrDefault(u => u.Id != SelectedUnit?.Id)?.Id ?? 0,
            ToUnitId = SelectedUnit?.Id ?? 0,
            Numerator = 1,
            Denominator = 1,
        }));
        RemoveConversionCommand = EditCommand(() => Conversions.Remove(SelectedConversion));
        ChooseImageCommand = EditCommand(ChooseImage);
        RemoveImageCommand = EditCommand(() =>
        {
            if (SelectedImage is not null)
            {
                Images.Remove(SelectedImage);
            }
            // The pending source path and the preview are cleared even when no image is selected.
            record.ImageSourcePath = null;
            ImagePreview = null;
        });
    }

    /// <summary>
    /// Shared wrapper for commands whose only condition is IsEditable.
    /// </summary>
    private ICommand EditCommand(Action action) =>
        new RelayCommand(p => action(), p => IsEditable);

    /// <summary>
    /// Refills the existing collection instance so bindings stay attached; the items are shared
    /// references, so later edits reach the source objects.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T>? source)
    {
        target.Clear();
        if (source is not null)
        {
            foreach (var item in source)
            {
                target.Add(item);
            }
        }
    }

    /// <summary>Loads lookups and the selected product off the dispatcher.</summary>
    public async Task LoadAsync()
    {
        // A failed load leaves ready false, so the view may call LoadAsync again; a second call
        // while loading is ignored.
        if (ready || IsBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
            // Every repository read runs in one worker task; execution then resumes on the calling
            // context, where the bound collections are filled.
            var data = await Task.Run(() => (
                Record: id is null ? null : repository.Get(id.Value),
                Company: company.Get(),
                Units: repository.Lookups(CatalogLookupKind.Unit, true),
                Categories: repository.Lookups(CatalogLookupKind.Category, true),
                Brands: repository.Lookups(CatalogLookupKind.Brand, true),
                Definitions: repository.Lookups(CatalogLookupKind.AttributeDefinition, true),
                Suppliers: repository.Suppliers()));
            if (id.HasValue && data.Record is null)
            {
                // A missing record raises a key-style message that the catch block turns into
                // status text.
                throw new ArgumentException("CatalogNotFound");
            }
            // A new product gets the first non-archived unit, or 0, and the company default tax
            // rate only when tax is enabled, otherwise 0, including when no company is returned.
            record = data.Record ?? new CatalogRecord
            {
                Product = new Product
                {
                    UnitId = data.Units.FirstOrDefault(u => !u.IsArchived)?.Id ?? 0,
                    TaxRate = data.Company?.TaxEnabled == true
                        ? data.Company.DefaultTaxRate
                        : 0,
                },
            };
            // Guarantees at least one variant, the base one, so Variants[0] below always exists.
            if (record.Variants.Count == 0)
            {
                record.Variants.Add(new VariantRecord
                {
                    Variant = new ProductVariant { IsBase = true }
                });
            }
            Replace(Units, data.Units);
            // The "none" entry keeps the default Id; Build stores only Ids above zero, so choosing
            // it saves a null category, and the same applies to brands and suppliers.
            Replace(Categories,
                new[] { new CatalogLookup { Name = Text.Get("CatalogNone") } }.Concat(data.Categories));
            Replace(Brands,
                new[] { new CatalogLookup { Name = Text.Get("CatalogNone") } }.Concat(data.Brands));
            Replace(Definitions, data.Definitions);
            Replace(Suppliers,
                new[] { new CatalogLookup { Name = Text.Get("CatalogNone") } }.Concat(data.Suppliers));
            // Can be null when the stored unit is not in the list; Build then writes unit 0.
            SelectedUnit = Units.FirstOrDefault(u => u.Id == record.Product.UnitId);
            SelectedCategory = Categories.FirstOrDefault(c => c.Id == record.Product.CategoryId)
                ?? Categories[0];
            SelectedBrand = Brands.FirstOrDefault(b => b.Id == record.Product.BrandId) ?? Brands[0];
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == record.Product.MainSupplierId)
                ?? Suppliers[0];
            // Each key must be an exact Product property name, since the reflection lookups here
            // and in Build assume the property exists.
            foreach (string key in new[]
            {
                "Reference", "Designation", "Description", "PurchasePrice", "SalePrice",
                "TaxRate", "MinimumStock", "MaximumStock", "Location", "Notes",
            })
            {
                // Values are formatted in the current culture; Number later accepts a comma or a
                // dot, so a decimal shown as "12,5" reads back as 12.5.
                var field = new CompanyField(key, Convert.ToString(
                    typeof(Product).GetProperty(key)!.GetValue(record.Product),
                    CultureInfo.CurrentCulture)!, "Product_");
                // Any value change refreshes Margin, and Reference or Designation edits are copied
                // into the base variant.
                field.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName is nameof(CompanyField.Value))
                    {
                        RaisePropertyChanged(nameof(Margin));
                        if (field.Key is "Reference" or "Designation")
                        {
                            SyncBaseVariant();
                        }
                    }
                };
                Fields.Add(field);
            }
            // These auto-properties raise no notification when set, so the loop at the end of the
            // load announces them once.
            TracksLots = record.Product.TracksLots;
            TracksSerialNumbers = record.Product.TracksSerialNumbers;
            TracksExpiration = record.Product.TracksExpiration;
            IsArchived = record.Product.IsArchived;
            Replace(Attributes, record.Attributes);
            Replace(Conversions, record.Conversions);
            Replace(Images, record.Images);
            Replace(Variants, record.Variants);
            SelectedVariant = Variants[0];
            // The main image is preferred for the preview, otherwise the first image.
            var image = Images.FirstOrDefault(i => i.IsMain) ?? Images.FirstOrDefault();
            if (image is not null)
            {
                TryPreview(Path.Combine(workspace, image.RelativePath));
            }
            // Set before the baseline and notifications so IsEditable and IsDirty report the
            // loaded state.
            ready = true;
            // Taking the baseline through Build normalizes values such as trimmed text and parsed
            // decimals, so an untouched form compares equal and is not reported dirty.
            original = JsonConvert.SerializeObject(Build());
            foreach (string value in new[]
            {
                nameof(SelectedUnit), nameof(SelectedCategory), nameof(SelectedBrand),
                nameof(SelectedSupplier), nameof(TracksLots), nameof(TracksSerialNumbers),
                nameof(TracksExpiration), nameof(IsArchived), nameof(Margin),
            })
            {
                RaisePropertyChanged(value);
            }
        }
        catch (Exception ex)
        {
            // Any failure becomes status text and leaves ready false, keeping the form read-only.
            Status = CatalogUi.Failure(logger, ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Reads an identity field by key.</summary>
    public string Value(string key) =>
        Fields.First(f => f.Key == key).Value;

    /// <summary>Replaces an identity field by key.</summary>
    public void SetValue(string key, string value) =>
        Fields.First(f => f.Key == key).Value = value;

    /// <summary>Sale margin amount and percentage over the purchase cost.</summary>
    public string Margin
    {
        get
        {
            try
            {
                decimal sale = Number(Value("SalePrice"));
                decimal purchase = Number(Value("PurchasePrice"));
                decimal amount = sale - purchase;
                // The percentage is taken relative to the sale price: sale 100 and purchase 80
                // give an amount of 20 and 20 / 100 × 100 = 20, shown as "20 · 20 %". A sale of 0
                // shows the amount only.
                string percent = sale == 0
                    ? ""
                    : " · " + ((sale - purchase) / sale * 100)
                        .ToString("0.##", CultureInfo.CurrentCulture) + " %";
                return amount.ToString("0.######", CultureInfo.CurrentCulture) + percent;
            }
            catch (Exception ex) when (ex is ArgumentException or OverflowException)
            {
                // An unparsable price shows a dash instead of a number.
                return "—";
            }
        }
    }

    /// <summary>True when a visible document differs from the loaded baseline.</summary>
    public bool IsDirty
    {
        get
        {
            // Nothing counts as unsaved before loading or after a successful save.
            if (!ready || WasSaved)
            {
                return false;
            }
            if (HasInputErrors)
            {
                // Input errors always count as unsaved changes, since the bound values cannot be
                // trusted to match the visible text.
                return true;
            }
            try
            {
                // Reading this runs Build, which writes the form into record and flushes the
                // variant rows as a side effect.
                return original != JsonConvert.SerializeObject(Build());
            }
            catch (ArgumentException)
            {
                // A number that fails to parse counts as a change rather than throwing from the
                // getter.
                return true;
            }
        }
    }

    /// <summary>
    /// Trims the text and turns commas into dots before an invariant parse that allows only a sign
    /// and a decimal point, so "-3,75" becomes -3.75, while "1,234.5" becomes "1.234.5" and fails,
    /// as does an empty string.
    /// </summary>
    private static decimal Number(string value) =>
        decimal.TryParse(value.Trim().Replace(',', '.'),
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var decimalValue)
                ? decimalValue
                : throw new ArgumentException("CatalogNumberInvalid");

    /// <summary>
    /// Stores new list snapshots, so later edits to the shared collections reach a variant only at
    /// the next flush.
    /// </summary>
    private void SaveVariantRows()
    {
        if (selectedVariant is null)
        {
            return;
        }
        selectedVariant.Attributes = VariantAttributes.ToList();
        selectedVariant.Barcodes = Barcodes.ToList();
        selectedVariant.Prices = Prices.ToList();
    }

    /// <summary>
    /// Copies the form's Reference and Designation into the base variant through a JSON copy that
    /// replaces it in the list, so the bound grid refreshes.
    /// </summary>
    private void SyncBaseVariant()
    {
        var detail = Variants.FirstOrDefault(v => v.Variant.IsBase);
        if (detail is null)
        {
            return;
        }
        // Flushes first so the copy carries the current rows when the base variant is the selected
        // one.
        SaveVariantRows();
        var copy = JsonConvert.DeserializeObject<VariantRecord>(JsonConvert.SerializeObject(detail));
        copy.Variant.Reference = Value("Reference");
        copy.Variant.Designation = Value("Designation");
        bool selected = ReferenceEquals(SelectedVariant, detail);
        Variants[Variants.IndexOf(detail)] = copy;
        if (selected)
        {
            // Reselecting the copy makes the shared rows point at the copy's lists instead of
            // those of the replaced object.
            SelectedVariant = copy;
        }
    }

    private CatalogRecord Build()
    {
        SaveVariantRows();
        foreach (var field in Fields)
        {
            // Decimal properties must parse, and an empty value throws; nullable decimals become
            // null when empty; all other keys are stored as trimmed text.
            var property = typeof(Product).GetProperty(field.Key)!;
            string text = field.Value.Trim();
            property.SetValue(record.Product,
                property.PropertyType == typeof(decimal)
                    ? Number(text)
                    : property.PropertyType == typeof(decimal?)
                        ? text.Length == 0 ? (decimal?)null : Number(text)
                        : text);
        }
        record.Product.UnitId = SelectedUnit?.Id ?? 0;
        // The lifted comparison is false for a null selection or the "none" entry, so either
        // stores null.
        record.Product.CategoryId = SelectedCategory?.Id > 0 ? SelectedCategory.Id : null;
        record.Product.BrandId = SelectedBrand?.Id > 0 ? SelectedBrand.Id : null;
        record.Product.MainSupplierId = SelectedSupplier?.Id > 0 ? SelectedSupplier.Id : null;
        record.Product.TracksLots = TracksLots;
        record.Product.TracksSerialNumbers = TracksSerialNumbers;
        record.Product.TracksExpiration = TracksExpiration;
        record.Product.IsArchived = IsArchived;
        foreach (var conversion in Conversions)
        {
            // Every conversion is forced to end in the product's current unit, whatever its row
            // showed.
            conversion.ToUnitId = record.Product.UnitId;
        }
        record.Attributes = Attributes.ToList();
        record.Variants = Variants.ToList();
        record.Conversions = Conversions.ToList();
        // Returns the same record instance, not a copy.
        record.Images = Images.ToList();
        return record;
    }

    private void AddAttribute(ObservableCollection<AttributeEntry> entries)
    {
        // Picks the first non-archived definition not yet used in this list; when all are used,
        // nothing is added, so this command never adds a definition twice to the same list.
        var definition = Definitions.FirstOrDefault(d => !d.IsArchived
            && !entries.Any(e => e.DefinitionId == d.Id));
        if (definition is not null)
        {
            entries.Add(new AttributeEntry { DefinitionId = definition.Id, Value = "" });
        }
    }

    /// <summary>Saves and closes on success.</summary>
    public async Task<bool> SaveAsync()
    {
        // Repeats the command's can-execute checks for callers that invoke this method directly.
        if (!IsEditable || HasInputErrors)
        {
            return false;
        }
        try
        {
            // Built before IsBusy is set, so a parse error fails while the form stays editable and
            // is reported in the status.
            var draft = Build();
            IsBusy = true;
            // Replaced by the record the repository returns, not the draft.
            record = await Task.Run(() => repository.Save(draft));
            // From now on IsDirty reports false.
            WasSaved = true;
            // The view is asked to close only after a successful save.
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex)
        {
            Status = CatalogUi.Failure(logger, ex);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ChooseImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "PNG / JPEG|*.png;*.jpg;*.jpeg", CheckFileExists = true,
        };
        // The chosen path is kept only when the file passes the same checks as a preview; the
        // Images list itself is not changed here.
        if (dialog.ShowDialog() == true && TryPreview(dialog.FileName))
        {
            record.ImageSourcePath = dialog.FileName;
        }
    }

    private bool TryPreview(string path)
    {
        try
        {
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Limit of 5 × 1024 × 1024 = 5,242,880 bytes.
            if (stream.Length > 5L * 1024 * 1024)
            {
                throw new ArgumentException("CompanyLogoInvalid");
            }
            var decoder = BitmapDecoder.Create(stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            // The decoder type reflects the file contents, not its extension; the first frame may
            // be at most 4096 pixels on each side.
            if (decoder is not (PngBitmapDecoder or JpegBitmapDecoder)
                || decoder.Frames[0].PixelWidth > 4096
                || decoder.Frames[0].PixelHeight > 4096)
            {
                throw new ArgumentException("CompanyLogoInvalid");
            }
            // The OnLoad cache option already holds the pixels, so the stream can be disposed, and
            // freezing makes the frame immutable and usable across threads.
            decoder.Frames[0]!.Freeze();
            ImagePreview = decoder.Frames[0];
            return true;
        }
        catch (Exception ex)
        {
            Status = CatalogUi.Failure(logger, ex);
            // On failure the previous preview stays and the caller gets false.
            return false;
        }
    }
}
