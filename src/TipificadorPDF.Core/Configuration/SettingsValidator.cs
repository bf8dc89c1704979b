/*
 * Checks a document type name and returns false with a Spanish message in error when the name is
 * blank or longer than 80 characters after trimming; on success error is empty.
 */
namespace TipificadorPDF.Core.Configuration;

public static class SettingsValidator
{
    public static bool TryValidateDocumentTypeName(string name, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            error = "El nombre no puede estar vacío.";
            return false;
        }

        if (name.Trim().Length > 80)
        {
            error = "El nombre no puede superar 80 caracteres.";
            return false;
        }

        return true;
    }
}
