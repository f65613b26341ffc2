/*
 * Saved interface settings with FormatVersion 1, default language "fr", and Theme left at
 * ThemeMode's zero value.
 */
using Almefen.Domain.Entities;

namespace Almefen.Application.DTO
{
    public sealed class InterfacePreferences
    {
        public int FormatVersion { get; set; } = 1;
        public string Language { get; set; } = "fr";
        public ThemeMode Theme { get; set; }
    }
}
