/*
 * Checks the static helpers that turn installer state and log text into what the setup window
 * shows: which pane Start opens, whether repair or relocation applies, which row and step an
 * action moves, copied-file lines, the service-started line and size text. Each test passes
 * literal strings and checks only the returned value.
 */
using RenvaZa.Setup;
using Xunit;

namespace RenvaZa.Setup.Tests;

public class InstallMessagesTests
{
    /// <summary>
    /// Versions compare numerically, so 1.10 counts as newer than 1.9. A null installed version
    /// never offers maintenance, and a null package version always does.
    /// </summary>
    [Theory]
    [InlineData(null, "2.0", false)]   // nothing installed: Welcome
    [InlineData("2.0", null, true)]    // no package on board: Remove
    [InlineData("2.0", "2.0", true)]   // same version: Repair/Remove
    [InlineData("1.9", "1.10", false)] // older installed, compared as versions: upgrade
    [InlineData("1.10", "1.9", true)]  // newer installed
    public void StartOpensThePaneTheVersionsCallFor(string installed, string package, bool maintenance) =>
        Assert.Equal(maintenance, InstallMessages.OffersMaintenance(installed, package));

    [Fact]
    public void RepairIsOfferedOnlyForThisPackagesProduct()
    {
        // Product codes match regardless of case.
        Assert.True(InstallMessages.CanRepair("{ABCD-1}", "{abcd-1}"));
        Assert.False(InstallMessages.CanRepair("{ABCD-1}", "{ABCD-2}"));
        Assert.False(InstallMessages.CanRepair("{ABCD-1}", null)); // no package on board
    }

    [Fact]
    public void OnlyTheFirstCopyInTheInstalledFolderRelocates()
    {
        // Folders match regardless of case and trailing separator, and a true third argument stops
        // relocation even when they match.
        Assert.True(InstallMessages.MustRelocate(@"C:\Apps\RENVAZA", @"c:\apps\renvaza\", false));
        Assert.False(InstallMessages.MustRelocate(@"C:\Apps\RENVAZA", @"C:\Apps\RENVAZA\", true));
        Assert.False(InstallMessages.MustRelocate(@"C:\Downloads", @"C:\Apps\RENVAZA\", false));
        // A null installed folder never relocates.
        Assert.False(InstallMessages.MustRelocate(@"C:\Downloads", null, false));
    }

    [Fact]
    public void ActionsMoveTheirModesRowsAndSteps()
    {
        // The action name is the word after the timestamp, ending before the next period.
        var name = InstallMessages.ActionName("Action 14:03:12: InstallServiceMode. Installing the service");
        Assert.Equal("InstallServiceMode", name);
        // One action can move a different row in each mode and no row at all in Repair.
        Assert.Equal(3, InstallMessages.RowFor(SetupMode.Install, name));
        Assert.Equal(InstallStep.Service, InstallMessages.StepFor(name));
        Assert.Null(InstallMessages.RowFor(SetupMode.Repair, name));

        Assert.Equal(1, InstallMessages.RowFor(SetupMode.Repair, "InstallFiles"));
        Assert.Equal(2, InstallMessages.RowFor(SetupMode.Install, "CreateShortcuts"));
        Assert.Equal(InstallStep.Copying, InstallMessages.StepFor("InstallFiles"));
        Assert.Equal(1, InstallMessages.RowFor(SetupMode.Remove, "RemoveServiceMode"));
        Assert.Equal(2, InstallMessages.RowFor(SetupMode.Remove, "RemoveFiles"));
        Assert.Null(InstallMessages.RowFor(SetupMode.Remove, "InstallFiles"));

        // Actions outside the known set get neither a row nor a step.
        Assert.Null(InstallMessages.RowFor(SetupMode.Install, "CostFinalize"));
        Assert.Null(InstallMessages.StepFor("CostFinalize"));
    }

    [Fact]
    public void OnlyInstallFilesDataIsACopiedFile()
    {
        // The size field is parsed as a long alongside the file name.
        Assert.Equal(("renvaza_client.exe", 1234L),
            InstallMessages.CopiedFile(@"File: renvaza_client.exe,  Directory: C:\Apps\RENVAZA\,  Size: 1234"));
        Assert.Null(InstallMessages.CopiedFile("Shortcut: RenvaZa"));
    }

    [Fact]
    public void TheServiceStartedLineIsKnown()
    {
        Assert.True(InstallMessages.ServiceStarted("RenvaZa: service started"));
        Assert.False(InstallMessages.ServiceStarted("RenvaZa: installing service"));
    }

    [Theory]
    [InlineData(512, "512 bytes")]
    [InlineData(850 * 1024, "850 KB")]
    [InlineData(47395635, "45.2 MB")]
    [InlineData(1610612736, "1.5 GB")]
    public void SizesStepBy1024(long bytes, string text) => Assert.Equal(text, InstallMessages.Size(bytes));
}
