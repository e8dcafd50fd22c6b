/*
 * Declares immutable records for harness PDF settings and the generated document's bytes with
 * page, connector and material-row counts.
 */
namespace ValmeLix;

/// <summary>
/// IncludeLayout is the only flag off by default, and a null ConnectorId is the default.
/// </summary>
public sealed record HarnessPdfOptions(
    bool IncludeSheets = true,
    bool IncludeMaterials = true,
    string? ConnectorId = null,
    bool OnlyUsedPins = true,
    bool Centimeters = true,
    bool IncludeLayout = false,
    string PaperFormat = "A4");

/// <summary>
/// Record equality compares the Bytes array by reference, not by its contents.
/// </summary>
public sealed record HarnessPdfResult(
    byte[] Bytes,
    int Pages,
    int Connectors,
    int MaterialRows);
