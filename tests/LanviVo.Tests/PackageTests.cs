/*
 * Exercises the package panel on the dashboard: creating, editing, deleting and uploading named
 * program packages for a device, plus the folder copy that uploads use. The local OpenAsync pays
 * order 1 first, so programs 1 and 2 count as purchased. It then waits for the device's one
 * existing package. CreateAsync takes the same steps as a user: open an empty package, name it,
 * add programs through the catalog's command, then save. Upload tests write a registration file to
 * the temporary stick and send a connect message, so the panel sees the device on the stick.
 */
using CommunityToolkit.Mvvm.Messaging;
using LanviVo.Core.Models.Messages;
using LanviVo.Core.Services;
using LanviVo.Core.ViewModels;

namespace LanviVo.Tests;

public class PackageTests
{
    private static async Task<DashboardViewModel> OpenAsync(TestApp app)
    {
        // Payment comes before opening, so the catalog loads with programs 1 and 2 already
        // purchased and AddToPackage accepts them.
        await app.PayAsync(1);
        var dashboard = await DashboardTests.OpenAsync(app);
        await TestApp.Eventually(() => dashboard.PackagePanel.Packages.Count == 1);
        return dashboard;
    }

    private static CatalogProgramItem Program(DashboardViewModel dashboard, int id) =>
        dashboard.ProgramCatalog.AllPrograms.Single(p => p.Id == id);

    private static async Task CreateAsync(DashboardViewModel dashboard, string name, params int[] programIds)
    {
        var panel = dashboard.PackagePanel;
        panel.CreatePackageCommand.Execute(null);
        panel.EditingPackageName = name;
        foreach (var id in programIds)
            dashboard.ProgramCatalog.AddToPackageCommand.Execute(Program(dashboard, id));
        await panel.SaveCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Create_SavesANamedPackageWithItsPrograms()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);

        await CreateAsync(dashboard, "Evening", 1, 2);

        var created = Assert.Single(dashboard.PackagePanel.Packages, p => p.PackageName == "Evening");
        // ProgramIds is stored as a JSON array string of catalog ids, here [1,2].
        Assert.Equal("[1,2]", created.ProgramIds);
        Assert.False(dashboard.PackagePanel.IsEditingPackage);
    }

    [Fact]
    public async Task Save_NeedsANameAndAProgram()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);
        var panel = dashboard.PackagePanel;

        panel.CreatePackageCommand.Execute(null);
        // A new, empty package shows the needs-programs hint and cannot be saved even once named.
        // Adding one program enables saving and hides the hint.
        Assert.True(panel.ShowSaveNeedsProgramsHint);
        panel.EditingPackageName = "Evening";
        Assert.False(panel.SaveCommand.CanExecute(null));
        dashboard.ProgramCatalog.AddToPackageCommand.Execute(Program(dashboard, 2));
        Assert.True(panel.SaveCommand.CanExecute(null));
        Assert.False(panel.ShowSaveNeedsProgramsHint);
    }

    [Fact]
    public async Task Edit_LoadsTheProgramsByNameAndSavesTheChanges()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);
        var panel = dashboard.PackagePanel;

        panel.EditPackageCommand.Execute(panel.Packages[0]);
        // Editing turns the stored id into its catalog entry, so the editor shows names. A program
        // already in the package cannot be added again.
        Assert.Equal("Evening Calm", Assert.Single(panel.EditingPrograms).Name);
        Assert.True(Program(dashboard, 1).IsInPackage);
        Assert.False(Program(dashboard, 1).CanAddToPackage);

        panel.EditingPackageName = "Night";
        dashboard.ProgramCatalog.AddToPackageCommand.Execute(Program(dashboard, 2));
        // Adding program 2 and removing the original entry leaves only program 2. Saving therefore
        // replaces both the package's name and its list.
        panel.RemoveProgramFromEditingCommand.Execute(panel.EditingPrograms[0]);
        await panel.SaveCommand.ExecuteAsync(null);

        var saved = Assert.Single(panel.Packages);
        Assert.Equal(("Night", "[2]"), (saved.PackageName, saved.ProgramIds));
    }

    [Fact]
    public async Task FailedLoadForAnotherDevice_DropsThePreviousDevicesPackagesAndShowsTheError()
    {
        await using var app = await TestApp.StartAsync();
        var panel = (await OpenAsync(app)).PackagePanel;

        // The load for device 99 fails. The previous device's packages must be cleared rather than
        // left on screen, and the error must be shown.
        await panel.LoadPackagesAsync(99, "VB000099-AAAA0099", "[101]");

        Assert.Empty(panel.Packages);
        Assert.NotNull(panel.ErrorMessage);
    }

    [Fact]
    public async Task Delete_AsksFirstAndKeepsThePackageWhenDeclined()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);
        var panel = dashboard.PackagePanel;

        app.Alerts.Answer = false;
        await panel.DeletePackageCommand.ExecuteAsync(panel.Packages[0]);
        Assert.Single(panel.Packages);
        // The confirmation text names the package that would be deleted.
        Assert.Contains("Morning", app.Alerts.Shown.Single());

        app.Alerts.Answer = true;
        await panel.DeletePackageCommand.ExecuteAsync(panel.Packages[0]);
        Assert.Empty(panel.Packages);
        Assert.True(panel.HasNoPackages);
        Assert.Equal("Package deleted.", panel.SuccessMessage);
    }

    [Fact]
    public async Task Upload_ReplacesThePackageFoldersOnTheStickAndMakesItTheActivePackage()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);
        var panel = dashboard.PackagePanel;
        await CreateAsync(dashboard, "Evening", 2);
        // The stick gets old program folders and a settings file under startdir, to check what the
        // upload replaces and what it leaves alone.
        var startdir = Path.Combine(app.Stick.Root, "startdir");
        Directory.CreateDirectory(Path.Combine(startdir, "000"));
        Directory.CreateDirectory(Path.Combine(startdir, "texts"));
        File.WriteAllText(Path.Combine(startdir, "000", "old.vbp"), "old");
        File.WriteAllText(Path.Combine(startdir, "texts", "old.txt"), "old");
        File.WriteAllText(Path.Combine(startdir, "settings.ini"), "kept");
        app.Get<FileManagerService>().CreateSerialFileToDevice(await app.Get<ApiService>().Client.GetRegistrationFileAsync("1"), app.Stick.Root);
        WeakReferenceMessenger.Default.Send(new UsbConnectedMessage(app.Stick.Root));
        var evening = panel.Packages.Single(p => p.PackageName == "Evening");
        // Upload becomes executable only after the stick is matched to the selected device, so the
        // test waits on CanExecute rather than for a fixed time.
        await TestApp.Eventually(() => panel.UploadPackageCommand.CanExecute(evening));

        await panel.UploadPackageCommand.ExecuteAsync(evening);

        // Folder 000 now holds only the package's program file and a playlist. The texts folder is
        // rebuilt with the program's name, old files are gone, and a top-level file such as
        // settings.ini survives.
        Assert.Equal(["502.vbp", "playlist.txt"], Directory.GetFiles(Path.Combine(startdir, "000")).Select(Path.GetFileName).Order());
        Assert.Equal("Deep Sleep", File.ReadAllText(Path.Combine(startdir, "texts", "502.txt")).Trim());
        Assert.False(File.Exists(Path.Combine(startdir, "texts", "old.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(startdir, "settings.ini")));
        Assert.Equal("Package \"Evening\" uploaded.", panel.UploadStatusText);
        // The active package display updates asynchronously after the upload.
        await TestApp.Eventually(() => dashboard.ActivePackageDisplay == "Evening");
    }

    [Fact]
    public void CopyFilesRecursively_CreatesAMissingTargetForTopLevelFiles()
    {
        using var dir = new TempFolder();
        // Only the source folder exists here, so the copy itself must create the target startdir.
        File.WriteAllText(Path.Combine(dir.Sub("source"), "playlist.txt"), "502");

        new CommonService(Microsoft.Extensions.Logging.Abstractions.NullLogger<CommonService>.Instance)
            .CopyFilesRecursively(Path.Combine(dir.Path, "source"), Path.Combine(dir.Path, "startdir"));

        Assert.Equal("502", File.ReadAllText(Path.Combine(dir.Path, "startdir", "playlist.txt")));
    }

    [Fact]
    public async Task Upload_IsOnlyOfferedForTheDeviceOnTheStick()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);
        // With no stick attached, no package can be uploaded.
        Assert.False(dashboard.PackagePanel.UploadPackageCommand.CanExecute(dashboard.PackagePanel.Packages[0]));

        app.Get<FileManagerService>().CreateSerialFileToDevice(await app.Get<ApiService>().Client.GetRegistrationFileAsync("2"), app.Stick.Root);
        WeakReferenceMessenger.Default.Send(new UsbConnectedMessage(app.Stick.Root));
        await TestApp.Eventually(() => dashboard.SelectedDevice?.Id == 2);
        // Switching back to device 1 after the stick selected device 2 must not enable upload,
        // because the stick belongs to device 2.
        dashboard.SelectedDevice = dashboard.Devices[0];
        await TestApp.Eventually(() => dashboard.PackagePanel.Packages.Count == 1);

        Assert.False(dashboard.PackagePanel.UploadPackageCommand.CanExecute(dashboard.PackagePanel.Packages[0]));
    }
}
