/*
 * Manages the sheets of a multi-harness document. Sections lists the root first and then
 * Harnesses. Normalize repairs ids, names and the active sheet. ValidateName, Add and Rename
 * create and rename sheets. SyncHeader copies the shared header from an edited sheet to all the
 * others. It also chooses a sheet's main connector and builds its default list of print pages.
 */
namespace ValmeLix.Models;

/// <summary>
/// Several harnesses ("impianti") in one project file: the root project is the first section and
/// holds the others in Harnesses.
/// </summary>
public static class HarnessWorkbook
{
    public const int MaxNameLength = 50;

    /// <summary>
    /// Sections are produced lazily, so each enumeration reads Harnesses as it is at that moment.
    /// </summary>
    public static IEnumerable<HarnessProject> Sections(HarnessProject document)
        => new[] { document }.Concat(document.Harnesses);

    /// <summary>Gives every section a unique id and name, and makes the active id valid.</summary>
    public static void Normalize(HarnessProject document)
    {
        // A project file that stores Harnesses as null would otherwise make Sections fail.
        document.Harnesses ??= new();
        var ids = new HashSet<string>(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); int number = 1;
        foreach (var section in Sections(document))
        {
            // A blank or repeated id is replaced with a fresh GUID. Sections are visited in order,
            // so the first holder of a repeated id keeps it.
            if (string.IsNullOrWhiteSpace(section.HarnessId) || !ids.Add(section.HarnessId)) { section.HarnessId = Guid.NewGuid().ToString("N"); ids.Add(section.HarnessId); }
            section.HarnessName = (section.HarnessName ?? "").Trim();
            while (section.HarnessName.Length == 0 || !names.Add(section.HarnessName)) section.HarnessName = "Impianto " + number++;
        }
        // This check runs after the id repairs, so an active id that named a replaced duplicate
        // falls back to the root.
        if (!ids.Contains(document.ActiveHarnessId)) document.ActiveHarnessId = document.HarnessId;
    }

    /// <summary>Error text for a section name, or null when it can be used.</summary>
    public static string? ValidateName(HarnessProject document, string name, string? harnessId)
    {
        // A null name counts as empty, and surrounding spaces never count toward the length limit.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0) return "Inserisci il nome dell'impianto.";
        if (trimmed.Length > MaxNameLength) return $"Il nome non può superare {MaxNameLength} caratteri.";
        // The section with harnessId is left out, so a sheet may keep its own name. Passing a null
        // harnessId checks the name against every sheet, which suits a new sheet. Names are
        // compared trimmed and ignoring case.
        if (Sections(document).Any(s => s.HarnessId != harnessId && s.HarnessName.Trim().Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
            return "Esiste già un impianto con questo nome.";
        return null;
    }

    public static HarnessProject Add(HarnessProject document, string name, HarnessProject current)
    {
        // The name is only trimmed here. ValidateName is the check for empty, long or duplicate
        // names.
        var section = new HarnessProject { HarnessId = Guid.NewGuid().ToString("N"), HarnessName = name.Trim() };
        // The new sheet takes its header from the sheet being edited, which is not necessarily the
        // root.
        CopyHeader(current, section);
        document.Harnesses.Add(section);
        return section;
    }

    public static void Rename(HarnessProject document, HarnessProject section, string name) => section.HarnessName = name.Trim();

    /// <summary>Copies the project data shared by every section from the edited one.</summary>
    public static void SyncHeader(HarnessProject document, HarnessProject section)
    {
        foreach (var other in Sections(document))
            if (other != section) CopyHeader(section, other);
    }

    static void CopyHeader(HarnessProject from, HarnessProject to)
    {
        // Only the header fields are copied. Nodes, segments, wires, print pages and the sheet's
        // own id and name are left alone.
        to.Name = from.Name; to.ProjectCode = from.ProjectCode; to.Revision = from.Revision; to.Units = from.Units;
        to.DrawingAuthor = from.DrawingAuthor; to.ProjectNotes = from.ProjectNotes; to.LayoutLengthColor = from.LayoutLengthColor;
        to.BuildMode = from.BuildMode; to.WorkingAllowanceMm = from.WorkingAllowanceMm;
    }

    /// <summary>The master connector, else the first connector.</summary>
    public static HarnessNode? MainConnector(HarnessProject project)
        => project.Nodes.FirstOrDefault(n => n.Kind == NodeKind.Connector && n.Id == project.MasterConnectorId)
           ?? project.Nodes.FirstOrDefault(n => n.Kind == NodeKind.Connector);

    public static List<HarnessPrintPage> DefaultPrintPages(HarnessProject project, string? connectorId, bool materialsOnly)
    {
        // materialsOnly takes priority over connectorId.
        if (materialsOnly) return [new() { Kind = "Materials", Title = "Distinta materiali" }];
        // The main connector sorts first because false orders before true, and the rest follow by
        // name.
        var connectors = project.Nodes.Where(n => n.Kind == NodeKind.Connector).OrderBy(n => n != MainConnector(project)).ThenBy(n => n.Name).Select(n => n.Id).ToList();
        // When the id names no node, the title ends up as "Pinout " with nothing after it.
        if (connectorId != null) return [new() { Kind = "Pinout", Title = "Pinout " + project.Nodes.FirstOrDefault(n => n.Id == connectorId)?.Name, ConnectorIds = [connectorId] }];
        return
        [
            new() { Kind = "Drawing", Title = "Disegno del cablaggio", Portrait = false },
            new() { Kind = "Pinout", Title = "Schede spine", ConnectorIds = connectors },
            new() { Kind = "Materials", Title = "Distinta materiali" },
            new() { Kind = "Wiring", Title = "Schema elettrico", Portrait = false },
        ];
    }
}
