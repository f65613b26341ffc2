/*
 * Walks the catalog features end to end through real WPF windows. It fills a product editor across
 * its tabs, edits a price cell in a DataGrid, saves the product and reads the aggregate back,
 * archives and reactivates it in the list, saves a category, and runs a CSV import first with a
 * bad file, then with a good one. Screenshots go to directory at each stage: the theme turns dark
 * midway and back to light at the end. Idle waits for the dispatcher to reach ApplicationIdle,
 * Wait polls a busy flag, and Find and FindAll walk the visual tree to locate controls. Any failed
 * check throws through Require.
 */
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Almefen.Desktop.Diagnostics;

/// <summary>
/// Opens the real native form, interacts with every tab and proves DataGrid writes reach the editable model.
/// </summary>
internal static class CatalogSmokeTest
{
    public static async Task RunAsync(MainWindow window,MainWindowViewModel shell,ICatalogRepository repository,ICatalogImportReader reader,
        ICompanyRepository company,IAppLogger logger,string workspace,string directory)
    {
        repository.SaveLookup(CatalogLookupKind.Unit,new CatalogLookup{Code="BOX",Name="Carton de vérification"});
        // The editor is built with null as its last argument and loaded, and IsEditable must hold
        // before any field is set.
        var editor=new ProductEditorViewModel(repository,company,logger,workspace,null);await editor.LoadAsync();
        Require(editor.IsEditable,"Product editor did not load: "+editor.Status);
        // Exactly one unit coded "PCE" must exist, or Single throws. The "BOX" unit saved just
        // above is used later as a conversion source.
        editor.SelectedUnit=editor.Units.Single(unit=>unit.Code=="PCE");
        editor.SetValue("Reference","UI-P01");editor.SetValue("Designation","Chemise de vérification");
        // Prices use a comma as the decimal separator, and the later check expects SalePrice to
        // come back as 19.125 after saving.
        editor.SetValue("PurchasePrice","10,125");editor.SetValue("SalePrice","19,125");
        var form=new ProductWindow{Owner=window,DataContext=editor};form.Show();await Idle();
        FirstRunSmokeTest.Capture(form,Path.Combine(directory,"product-general-light.png"));

        // Find returns the first TabControl in a depth-first walk of the form, and SelectedIndex 1
        // to 3 then steps through the following tabs.
        var tabs=Find<TabControl>(form);tabs.SelectedIndex=1;
        editor.AddAttributeCommand.Execute(null);editor.Attributes[0].Value="Collection 2026";await Idle();
        FirstRunSmokeTest.Capture(form,Path.Combine(directory,"product-attributes-light.png"));

        tabs.SelectedIndex=2;editor.AddVariantCommand.Execute(null);
        // SelectedVariant is expected to be set by AddVariantCommand. The ! only silences the
        // nullable warning.
        editor.SelectedVariant!.Variant.Reference="UI-P01-BLUE";editor.SelectedVariant.Variant.Designation="Chemise bleue";
        editor.AddVariantAttributeCommand.Execute(null);editor.VariantAttributes[0].Value="Bleu";
        editor.AddBarcodeCommand.Execute(null);editor.Barcodes[0].Value="000123456789";editor.AddPriceCommand.Execute(null);await Idle();
        // Picks the single DataGrid whose ItemsSource is the editor's Prices collection itself, by
        // reference.
        var priceGrid=FindAll<DataGrid>(form).Single(grid=>ReferenceEquals(grid.ItemsSource,editor.Prices));
        // CurrentCell is set to column 2 and scrolled into view so that BeginEdit targets that
        // cell. BeginEdit returns false if edit mode was not entered.
        priceGrid.SelectedItem=editor.Prices[0];priceGrid.CurrentCell=new DataGridCellInfo(editor.Prices[0],priceGrid.Columns[2]);
        priceGrid.ScrollIntoView(editor.Prices[0],priceGrid.Columns[2]);
        Require(priceGrid.BeginEdit(),"Price cell could not enter editing mode.");await Idle();
        // The editing TextBox is found by its binding path "Price", and Single throws if there is
        // none or more than one.
        var priceTextBox=FindAll<TextBox>(priceGrid).Single(input=>input.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path.Path=="Price");
        // UpdateSource pushes the text to the model at once, and "18,125" must become 18.125m, so
        // the comma must be read as the decimal separator.
        priceTextBox.Text="18,125";var priceBinding=priceTextBox.GetBindingExpression(TextBox.TextProperty);priceBinding.UpdateSource();
        Require(editor.Prices[0].Price==18.125m,"French decimal input changed the monetary value.");
        // Forces a validation error on the binding. The editor must then report HasInputErrors,
        // disable SaveCommand and refuse SaveAsync. ClearInvalid must undo all of this.
        Validation.MarkInvalid(priceBinding,new ValidationError(new ExceptionValidationRule(),priceBinding,"Diagnostic validation",null));
        Require(editor.HasInputErrors && !editor.SaveCommand.CanExecute(null) &&!await editor.SaveAsync(),"Invalid grid input did not block saving.");
        Validation.ClearInvalid(priceBinding);Require(!editor.HasInputErrors,"Corrected grid input remained invalid.");
        // Commits the cell, then the row, so the grid leaves edit mode before the capture.
        priceGrid.CommitEdit(DataGridEditingUnit.Cell,true);priceGrid.CommitEdit(DataGridEditingUnit.Row,true);await Idle();
        FirstRunSmokeTest.Capture(form,Path.Combine(directory,"product-variants-light.png"));

        tabs.SelectedIndex=3;editor.AddConversionCommand.Execute(null);
        editor.Conversions[0].FromUnitId=editor.Units.Single(unit=>unit.Code=="BOX").Id;editor.Conversions[0].Numerator=24;
        // The theme stays dark from here until it switches back to light before the last product
        // list capture.
        shell.SetThemeCommand.Execute("Dark");await Idle();
        FirstRunSmokeTest.Capture(form,Path.Combine(directory,"product-packaging-dark.png"));
        Require(await editor.SaveAsync(),"Product save failed: "+editor.Status);
        // The product is found again by its barcode. Its stored aggregate must have two variants,
        // a conversion numerator of 24 and a sale price of 19.125.
        var stored=repository.Search(new CatalogFilter{Query="000123456789"},new PageRequest(1,50)).Items.Single();
        var aggregate=repository.Get(stored.Id);
        Require(aggregate.Variants.Count==2 && aggregate.Conversions[0].Numerator==24 && aggregate.Product.SalePrice==19.125m,
            "Catalog aggregate did not persist.");

        shell.NavigateCommand.Execute("products/list");
        // Wait polls IsBusy until it is false. Exactly one row means the catalog holds only this
        // product at this point.
        var products=(ProductCatalogPageViewModel)shell.CurrentPage;await Wait(()=>products.IsBusy);await Idle();
        Require(products.Rows.Count==1,"Product list did not load.");
        FirstRunSmokeTest.Capture(window,Path.Combine(directory,"products-dark.png"));
        // Archiving removes the product from the active list. With IncludeArchived set it is found
        // again and toggled back, then the filter is reset and reloaded.
        products.Selected=products.Rows[0];Require(await products.ToggleArchiveAsync(),"Catalog archive failed.");
        Require(products.Rows.Count==0,"Archived product remained in active list.");
        products.IncludeArchived=true;await products.ReloadAsync();products.Selected=products.Rows.Single();
        Require(await products.ToggleArchiveAsync(),"Catalog reactivation failed.");products.IncludeArchived=false;await products.ReloadAsync();

        shell.NavigateCommand.Execute("products/categories");
        var categories=(CatalogLookupPageViewModel)shell.CurrentPage;await Wait(()=>categories.IsBusy);
        categories.Draft.Name="Mode de vérification";Require(await categories.SaveAsync(),"Category save failed: "+categories.Status);
        await Idle();FirstRunSmokeTest.Capture(window,Path.Combine(directory,"categories-dark.png"));
        // The current page is cast again because navigation replaces CurrentPage.
        shell.NavigateCommand.Execute("products/units");await Wait(()=>((CatalogLookupPageViewModel)shell.CurrentPage).IsBusy);await Idle();
        FirstRunSmokeTest.Capture(window,Path.Combine(directory,"units-dark.png"));

        string diagnostics=Path.Combine(workspace,"ImportDiagnostics");Directory.CreateDirectory(diagnostics);
        string bad=Path.Combine(diagnostics,"invalid.csv"),good=Path.Combine(diagnostics,"valid.csv");
        // Both files are semicolon-separated UTF-8 without a byte order mark. The invalid one has
        // the non-numeric SalePrice "incorrect" in its second data row, and the valid one uses
        // "30,25".
        File.WriteAllText(bad,"Reference;Designation;Unit;SalePrice;Barcode\nUI-I01;Article importé 1;PCE;20;000077\nUI-I02;Article importé 2;PCE;incorrect;000078",new System.Text.UTF8Encoding(false));
        File.WriteAllText(good,"Reference;Designation;Unit;SalePrice;Barcode\nUI-I01;Article importé 1;PCE;20;000077\nUI-I02;Article importé 2;PCE;30,25;000078",new System.Text.UTF8Encoding(false));
        var import=new CatalogImportViewModel(repository,reader,company,logger);
        var importWindow=new CatalogImportWindow{Owner=window,DataContext=import};importWindow.Show();
        // Validating the bad file must fail with exactly one issue and leave ImportCommand
        // disabled. The following search on "UI-I" confirms that nothing was written.
        Require(await import.LoadAsync(bad),"CSV preview failed.");Require(!await import.ValidateAsync() && import.Issues.Count==1 && !import.ImportCommand.CanExecute(null),"Invalid import was not blocked.");
        await Idle();FirstRunSmokeTest.Capture(importWindow,Path.Combine(directory,"import-errors-dark.png"));
        Require(repository.Search(new CatalogFilter{Query="UI-I"},new PageRequest(1,50)).Total==0,"Validation wrote products.");
        Require(await import.LoadAsync(good) && await import.ValidateAsync(),"Valid import was rejected: "+import.Status);await Idle();
        FirstRunSmokeTest.Capture(importWindow,Path.Combine(directory,"import-preview-dark.png"));
        // After a successful import the command must be disabled, and exactly two products must
        // then match "UI-I".
        Require(await import.ImportAsync(),"Import failed: "+import.Status);
        Require(!import.ImportCommand.CanExecute(null),"Import could run twice.");await Idle();
        FirstRunSmokeTest.Capture(importWindow,Path.Combine(directory,"import-success-dark.png"));
        importWindow.Close();
        Require(repository.Search(new CatalogFilter{Query="UI-I"},new PageRequest(1,50)).Total==2,"Imported row count differs.");

        shell.SetThemeCommand.Execute("Light");shell.NavigateCommand.Execute("products/list");
        await Wait(()=>products.IsBusy);await Idle();FirstRunSmokeTest.Capture(window,Path.Combine(directory,"products-light.png"));
        shell.NavigateCommand.Execute("dashboard/home");await Idle();
    }

    /// <summary>
    /// Dispatcher.Yield at ApplicationIdle resumes only after pending higher-priority dispatcher
    /// work such as layout and render.
    /// </summary>
    private static async Task Idle() =>
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    private static async Task Wait(Func<bool> busy)
    {
        // Polls every 20 ms and throws TimeoutException once the flag has stayed busy for more
        // than 10 seconds.
        var watch=Stopwatch.StartNew();while(busy()){if(watch.ElapsedMilliseconds>10000)throw new TimeoutException("Catalog UI did not finish loading.");await Task.Delay(20);}
    }

    /// <summary>
    /// Depth-first search that returns the root itself when it matches. It returns null! when
    /// nothing matches, so callers can get null despite the non-nullable type.
    /// </summary>
    private static T Find<T>(System.Windows.DependencyObject root) where T:System.Windows.DependencyObject
    {
        if(root is T matched)return matched;
        for(int index=0;index<VisualTreeHelper.GetChildrenCount(root);index++)
        {var found=Find<T>(VisualTreeHelper.GetChild(root,index));if(found!=null)return found;}
        return null!;
    }

    /// <summary>
    /// Lazy depth-first enumeration that yields the root before its descendants, in visual-tree
    /// child order.
    /// </summary>
    private static IEnumerable<T> FindAll<T>(System.Windows.DependencyObject root) where T:System.Windows.DependencyObject
    {
        if(root is T matched)yield return matched;
        for(int index=0;index<VisualTreeHelper.GetChildrenCount(root);index++)
        {
            foreach(var found in FindAll<T>(VisualTreeHelper.GetChild(root,index)))yield return found;
        }
    }

    /// <summary>States and stops when a verification invariant does not hold.</summary>
    private static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
}
