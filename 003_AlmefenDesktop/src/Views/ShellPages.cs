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
