/*
 * Wraps one BusinessNotification for display, with a read flag and a message localized in the
 * given culture with the alert count inserted.
 */
using System.Globalization;
using Almefen.Application.DTO;
using Almefen.Desktop.Resources;
namespace Almefen.Desktop.ViewModels;
public sealed class NotificationItemViewModel:ViewModelBase
{
bool read;
public BusinessNotification Alert{get;}public string Message{get;}public string Icon=>Alert.Icon;public string Color=>Alert.Color;
public bool IsRead{get=>read;set{if(SetProperty(ref read,value)){RaisePropertyChanged(nameof(IsUnread));}}}public bool IsUnread=>!IsRead;
/// <summary>
/// Sets the read field directly, so no change is raised during construction.
/// </summary>
public NotificationItemViewModel(BusinessNotification alert,bool read,CultureInfo language){Alert=alert;this.read=read;Message=string.Format(Text.Get(alert.TextKey,language),alert.Count);}
}
