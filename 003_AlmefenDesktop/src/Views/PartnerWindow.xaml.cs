/*
 * Code-behind of the partner editor window. It hands StockWindowBehavior callbacks that load the
 * PartnerEditorViewModel and report whether it is busy or has unsaved changes. It also follows
 * DataContext changes so that the current model's CloseRequested event closes the window.
 */
using System;
using System.Windows;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views;

/// <summary>The partner form and its history; it loads on show and closes when the model asks.</summary>
public partial class PartnerWindow : Window
{
    public PartnerWindow()
    {
        InitializeComponent();
        StockWindowBehavior.Attach(this,
            async () => { if (DataContext is PartnerEditorViewModel model) await model.LoadAsync(); },
            () => DataContext is PartnerEditorViewModel { IsBusy: true },
            () => DataContext is PartnerEditorViewModel { IsDirty: true });
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is PartnerEditorViewModel old) old.CloseRequested -= CloseEditor;
            if (e.NewValue is PartnerEditorViewModel model) model.CloseRequested += CloseEditor;
        };
        // Unsubscribing on close stops a model that outlives the window from keeping it
        // referenced.
        Closed += (_, __) => { if (DataContext is PartnerEditorViewModel model) model.CloseRequested -= CloseEditor; };
    }

    private void CloseEditor(object? sender, EventArgs args) => Close();
}
