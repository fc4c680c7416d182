namespace Alritix.Lite.Core.Enums;

/// <summary>
/// Типы файлов прайса поставщика.
/// </summary>
public static class SupplierFileType
{
    /// <summary>
    /// Only XML is defined here, while Supplier.FileType defaults to the plain string "Excel".
    /// </summary>
    public const string Xml = "XML";
}
