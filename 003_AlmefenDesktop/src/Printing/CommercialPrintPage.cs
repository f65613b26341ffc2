/*
 * Holds a drawn page visual together with the size it was drawn at.
 */
using System.Windows;
using System.Windows.Media;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;

namespace Almefen.Desktop.Printing;

public sealed class CommercialPrintPage
{
    public DrawingVisual Visual { get; set; }
    public Size Size { get; set; }
}
