/*
 * Wraps an invoice balance with an editable amount text, and exposes the invoice's number and its
 * remaining balance formatted as money.
 */
namespace Almefen.Desktop.ViewModels;

using Almefen.Application.DTO;

public sealed class FinanceAllocationLine
{
    public InvoiceBalance Invoice { get; set; } = null!;
    public string Number => Invoice.Number;
    public string Remaining => FinancePageViewModel.Money(Invoice.Remaining, Invoice.CurrencyDecimals, Invoice.Currency);
    public string Amount { get; set; } = "0";
}
