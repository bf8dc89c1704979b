/*
 * Builds the starting list of document types from a fixed table of code, description and hex
 * color. Create gives every entry a fresh random Id, so two calls never produce matching Ids. It
 * sets SortOrder from the table position, and PdfExportService uses that value to order its output
 * groups.
 */
namespace TipificadorPDF.Core.Models;

public static class DefaultDocumentTypes
{
    /// <summary>Plantilla inicial del usuario; el orden es el de listado (SortOrder 0–14).</summary>
    public const int TemplateItemCount = 15;

    /// <summary>
    /// Row order matters: index i becomes SortOrder i, so FEV is ordered first and PDE last.
    /// </summary>
    private static readonly (string Name, string Description, string Color)[] TemplateItems =
    [
        ("FEV", "FACTURA", "#C0392B"),
        ("HEV", "HISTORIA CLINICA AMBULATORIA O CUANDO EL PACIENTE ES HOSPITALIZADO O ESTA EN OBSERVACION", "#1E8449"),
        ("EPI", "EPICRISIS", "#8E44AD"),
        ("PDX", "RESULTADO DE LABORATORIO, RAYOS X, ESPIROMETRIAS, ECOS, TODO LOS RESULTADOS QUE SEAN AMBULATORIOS O SE HAGAN EN HOSPITALIZACION", "#2980B9"),
        ("DQX", "DESCRIPCION QUIRURGICA", "#5D4037"),
        ("RAN", "RECORD DE ANESTESIA", "#6A1B9A"),
        ("CRC", "FIRMA DEL USUARIO", "#455A64"),
        ("TAP", "TRASLADO ASISTENCIAL DE PACIENTES", "#00838F"),
        ("FAT", "FACTURA POR COBRO SOAT / ADRES CUANDO TIENE UNA DIVISION DE CUENTAS", "#D35400"),
        ("FMO", "FACTURA DE MATERIAL DE OSTEOSINTESIS", "#BF360C"),
        ("OPF", "ORDEN MEDICA", "#7D6608"),
        ("HAU", "HISTORIA CLINICA DE URGENCIAS", "#1565C0"),
        ("HAO", "EVOLUCION ODONTOLOGIA O ODONTOGRAMA", "#26A69A"),
        ("HAM", "HOJA DE ADMINISTRACION DE MEDICAMENTOS", "#F39C12"),
        ("PDE", "AUTORIZACION TANTO AMBULATORIO O INGRESO MEDICO", "#27AE60")
    ];

    public static List<DocumentType> Create()
    {
        var list = new List<DocumentType>(TemplateItems.Length);
        for (var i = 0; i < TemplateItems.Length; i++)
        {
            var (name, description, color) = TemplateItems[i];
            // Every default type merges its pages into one file and starts active.
            list.Add(new DocumentType
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                Description = description,
                Color = color,
                MergePages = true,
                Active = true,
                SortOrder = i
            });
        }

        return list;
    }
}
