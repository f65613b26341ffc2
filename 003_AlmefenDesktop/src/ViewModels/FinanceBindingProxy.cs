/*
 * Holds any object in the Data dependency property of a Freezable; CreateInstanceCore returns a
 * new proxy, as Freezable cloning requires.
 */
namespace Almefen.Desktop.ViewModels;

using System.Windows;

public sealed class FinanceBindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(object), typeof(FinanceBindingProxy));
    public object Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
    protected override Freezable CreateInstanceCore() => new FinanceBindingProxy();
}
