/*
 * Reacts to a security change by clearing notifications, storing the new user and raising its
 * label, and rebuilding the current page so CreatePage checks permissions again.
 */
using System;
using System.Windows.Threading;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Themes;
using Almefen.Desktop.Views;
namespace Almefen.Desktop.ViewModels;
using Almefen.Desktop.Security;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Security;
using Almefen.Licensing;

public sealed partial class MainWindowViewModel
{
    private void SecurityChanged(object? sender, EventArgs args)
    {
        ResetNotifications();
        authenticatedUser = security?.Current;
        RaisePropertyChanged(nameof(UserLabel));
        // The handler is subscribed before catalog is assigned in the constructor, so this check
        // covers an early event.
        if (catalog is not null) UpdatePage();
    }
}
