/*
 * Code-behind classes for the shell's pages. Each is a partial UserControl whose constructor only
 * calls InitializeComponent, which loads the markup compiled from its XAML file. These classes
 * hold no logic or state; behaviour lives in the page view models bound as their DataContext.
 * CatalogLookupPage is the only one that does more, attaching the input validation bridge after
 * its markup has loaded.
 */
using System.Windows.Controls;

namespace Almefen.Desktop.Views;

// Plain page views; App.xaml maps each page view model to its view.
public partial class DeniedPage : UserControl { public DeniedPage() => InitializeComponent(); }
public partial class PendingPage : UserControl { public PendingPage() => InitializeComponent(); }
public partial class DashboardPage : UserControl { public DashboardPage() => InitializeComponent(); }
public partial class InterfacePage : UserControl { public InterfacePage() => InitializeComponent(); }
public partial class AboutPage : UserControl { public AboutPage() => InitializeComponent(); }
public partial class LanguagePage : UserControl { public LanguagePage() => InitializeComponent(); }
public partial class LicensePage : UserControl { public LicensePage() => InitializeComponent(); }
public partial class UpdatesPage : UserControl { public UpdatesPage() => InitializeComponent(); }
public partial class CompanyPage : UserControl { public CompanyPage() => InitializeComponent(); }
public partial class FinancePage : UserControl { public FinancePage() => InitializeComponent(); }
public partial class AgendaPage : UserControl { public AgendaPage() => InitializeComponent(); }
public partial class ProductCatalogPage : UserControl { public ProductCatalogPage() => InitializeComponent(); }
public partial class PartnerPage : UserControl { public PartnerPage() => InitializeComponent(); }
public partial class StockPage : UserControl { public StockPage() => InitializeComponent(); }
public partial class WarehousePage : UserControl { public WarehousePage() => InitializeComponent(); }
public partial class StockTrackingPage : UserControl { public StockTrackingPage() => InitializeComponent(); }
public partial class InventoryPage : UserControl { public InventoryPage() => InitializeComponent(); }
public partial class SalesPage : UserControl { public SalesPage() => InitializeComponent(); }
public partial class SalesNumberingPage : UserControl { public SalesNumberingPage() => InitializeComponent(); }
public partial class PurchasePricesPage : UserControl { public PurchasePricesPage() => InitializeComponent(); }
public partial class PrintingPage : UserControl { public PrintingPage() => InitializeComponent(); }

/// <summary>Input errors in the lookup form reach the page through InputValidationBridge, as in ProductWindow.</summary>
public partial class CatalogLookupPage : UserControl
{
    public CatalogLookupPage()
    {
        InitializeComponent();
        // The bridge gets a function rather than the current DataContext, so it reads whichever
        // context is set when it calls it. The as cast yields null when that context does not
        // implement IInputValidationState.
        InputValidationBridge.Attach(this, () => DataContext as Almefen.Desktop.ViewModels.IInputValidationState);
    }
}
public partial class AccountingPage : UserControl { public AccountingPage() => InitializeComponent(); }
public partial class FiscalFormPage : UserControl { public FiscalFormPage() => InitializeComponent(); }
public partial class HumanResourcesPage : UserControl { public HumanResourcesPage() => InitializeComponent(); }
public partial class CnasDeclarationPage : UserControl { public CnasDeclarationPage() => InitializeComponent(); }
public partial class OrganizationPage : UserControl { public OrganizationPage() => InitializeComponent(); }
