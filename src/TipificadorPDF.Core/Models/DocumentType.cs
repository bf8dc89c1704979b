/*
 * A user-defined page category. PageItem.TypeId refers to it by Id, MergePages chooses between one
 * combined PDF and one PDF per page on export, and SortOrder orders the export groups.
 */
namespace TipificadorPDF.Core.Models;

public sealed class DocumentType
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Color { get; set; } = "#607D8B";
    public bool MergePages { get; set; } = true;
    public bool Active { get; set; } = true;
    public int SortOrder { get; set; }

    public DocumentType Clone() => new()
    {
        Id = Id,
        Name = Name,
        Description = Description,
        Color = Color,
        MergePages = MergePages,
        Active = Active,
        SortOrder = SortOrder
    };

}
