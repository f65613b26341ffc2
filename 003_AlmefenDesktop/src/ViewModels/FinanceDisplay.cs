/*
 * Carries one finance row as display text, with a numeric Id and an untyped Source reference kept
 * beside it. Every text field is nullable and starts out null.
 */
namespace Almefen.Desktop.ViewModels;

using Commands;
using Navigation;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Security;
using Almefen.Licensing;

public sealed class FinanceDisplay
{
    public object? Source { get; set; }
    public long Id { get; set; }
    public string? Date { get; set; }
    public string? Reference { get; set; }
    public string? Name { get; set; }
    public string? Amount { get; set; }
    public string? Paid { get; set; }
    public string? Balance { get; set; }
    public string? State { get; set; }
}
