using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaZa.Setup;

/// <summary>
/// The rules the window reads the installer's messages and the computer's state with. They hold
/// no state and touch no Windows API, so they are tested on any machine.
/// </summary>
public static class InstallMessages
{
    // InstallFiles' action data: "File: a.exe,  Directory: C:\..\,  Size: 1234".
    static readonly Regex CopiedLine = new(@"^File: (.+?),\s+Directory: .*,\s+Size: (\d+)\s*$");

    /// <summary>
    /// True when the start opens Repair/Remove: RenvaZa is installed, and either there is no
    /// package on board or the installed version is the same or newer.
    /// </summary>
    public static bool OffersMaintenance(string installedVersion, string packageVersion)
    {
        if (string.IsNullOrEmpty(installedVersion)) return false;
        if (packageVersion is null) return true;
        return CompareVersions(installedVersion, packageVersion) >= 0;
    }

    // Part by part as numbers, so "1.10" is newer than "1.9"; a missing part counts as 0.
    static int CompareVersions(string a, string b)
    {
        var x = a.Split('.');
        var y = b.Split('.');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = VersionPart(x, i).CompareTo(VersionPart(y, i));
            if (c != 0) return c;
        }
        return 0;
    }

    static long VersionPart(string[] parts, int i) =>
        i < parts.Length && long.TryParse(parts[i], out var n) ? n : 0;

    /// <summary>
    /// Repair needs this package to be the installed product.
    /// </summary>
    public static bool CanRepair(string installedCode, string productCode) =>
        installedCode != null && productCode != null
        && string.Equals(installedCode, productCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the setup runs from the installed folder and isn't the copy started with the
    /// moved flag.
    /// </summary>
    public static bool MustRelocate(string selfFolder, string installedFolder, bool moved) =>
        !moved && selfFolder != null && installedFolder != null
        && string.Equals(selfFolder.TrimEnd('\\'), installedFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example "512 bytes", "850 KB", "45.2 MB", "1.5 GB".
    /// </summary>
    public static string Size(long bytes)
    {
        if (bytes < 1024) return bytes + " bytes";
        if (bytes < 1024 * 1024) return Math.Round(bytes / 1024.0) + " KB";
        var units = new[] { "MB", "GB", "TB" };
        var value = bytes / (1024.0 * 1024);
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
        return value.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>
    /// "Action 14:03:12: InstallFiles. Copying new files" gives "InstallFiles".
    /// </summary>
    public static string ActionName(string actionStart)
    {
        var start = actionStart?.IndexOf(": ", StringComparison.Ordinal) ?? -1;
        if (start < 0) return null;
        var rest = actionStart.Substring(start + 2);
        var dot = rest.IndexOf('.');
        return (dot < 0 ? rest : rest.Substring(0, dot)).Trim();
    }

    /// <summary>
    /// The file name and size of an InstallFiles action data line; null for any other line.
    /// </summary>
    public static (string Name, long Bytes)? CopiedFile(string actionData)
    {
        var m = CopiedLine.Match(actionData ?? "");
        if (!m.Success) return null;
        return (m.Groups[1].Value, long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The package's info line once the service runs.
    /// </summary>
    public static bool ServiceStarted(string info) =>
        info != null && info.IndexOf("RenvaZa: service started", StringComparison.Ordinal) >= 0;

    /// <summary>
    /// The checklist row an action moves to in each mode, or null. Row 0 is "Preparing"; row 4,
    /// local network access, comes from the service's info line instead.
    /// </summary>
    public static int? RowFor(SetupMode mode, string action) => (mode, action) switch
    {
        (SetupMode.Install or SetupMode.Repair, "InstallFiles") => 1,
        (SetupMode.Install or SetupMode.Repair, "CreateShortcuts") => 2,
        (SetupMode.Install, "InstallServiceMode") => 3,
        (SetupMode.Remove, "RemoveServiceMode") => 1,
        (SetupMode.Remove, "RemoveFiles") => 2,
        _ => null,
    };

    /// <summary>
    /// The install step an action starts, or null.
    /// </summary>
    public static InstallStep? StepFor(string action) => action switch
    {
        "InstallFiles" => InstallStep.Copying,
        "CreateShortcuts" => InstallStep.Shortcuts,
        "InstallServiceMode" => InstallStep.Service,
        _ => null,
    };
}
