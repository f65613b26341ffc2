using System.Windows.Input;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
namespace Almefen.Desktop.ViewModels;public sealed class UpgradePageViewModel:PageViewModel{public string Message=>Text.Get("LicenseUpgradeDescription");public ICommand LicenseCommand{get;}public UpgradePageViewModel(NavigationRoute route,ICommand navigation):base(route){LicenseCommand=new RelayCommand(p=>navigation.Execute("settings/license"));}}
