using Almefen.Application.Contracts;
using Almefen.Desktop.Resources;
using System;
using System.IO;

namespace Almefen.Desktop.ViewModels;

internal static class CatalogUi {
    /// <summary>A readable message for a catalog failure code, falling back to a generic one.</summary>
    public static string Message(string? code) {
        var text = Text.Get(code ?? "CatalogInvalid");
        // Text.Get is treated as returning the key itself when it has no entry, so unknown codes
        // and raw exception messages fall back to the generic text.
        return text != code && !string.IsNullOrWhiteSpace(text) ? text : Text.Get("CatalogInvalid");
    }
    public static string Failure(IAppLogger logger, Exception exception) {
        // A logging failure from I/O or access rights must not hide the message for the original
        // error.
        try { logger.Error("Catalog operation failed.", exception); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return Message(exception.Message);
    }
}
