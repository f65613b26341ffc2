/*
 * Code-behind of the product editor window. It sets the window language from the current culture,
 * links binding errors to the model, and passes StockWindowBehavior the load, busy and dirty
 * callbacks for a ProductEditorViewModel. When a model becomes the DataContext, the window
 * subscribes to its close request and feeds the model's lists to the grid columns.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views;

/// <summary>
/// The product form. Grid input is parsed in the current culture, so "18,125" is 18.125 in
/// French; grid binding errors reach the model through InputValidationBridge.
/// </summary>
public partial class ProductWindow : Window
{
    public ProductWindow()
    {
        InitializeComponent();
        // Bindings in WPF take their culture from the element's Language, and the default is not
        // the current culture.
        Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
        InputValidationBridge.Attach(this, () => DataContext as IInputValidationState);
        StockWindowBehavior.Attach(this,
            async () => { if (DataContext is ProductEditorViewModel model) await model.LoadAsync(); },
            () => DataContext is ProductEditorViewModel { IsBusy: true },
            () => DataContext is ProductEditorViewModel { IsDirty: true });
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ProductEditorViewModel old) old.CloseRequested -= CloseEditor;
            if (e.NewValue is ProductEditorViewModel model)
            {
                model.CloseRequested += CloseEditor;
                ((DataGridComboBoxColumn)AttributeGrid.Columns[0]).ItemsSource = model.Definitions;
                ((DataGridComboBoxColumn)VariantAttributeGrid.Columns[0]).ItemsSource = model.Definitions;
                FromUnitColumn.ItemsSource = model.Units; ToUnitColumn.ItemsSource = model.Units;
            }
        };
        // Unsubscribing on close stops a model that outlives the window from keeping it
        // referenced.
        Closed += (_, __) => { if (DataContext is ProductEditorViewModel model) model.CloseRequested -= CloseEditor; };
    }

    private void CloseEditor(object? sender, EventArgs args) => Close();
}
