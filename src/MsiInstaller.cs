using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace RenvaZa.Setup;

/// <summary>
/// Windows Installer behind every run. It unpacks the package this setup carries, reads it, finds
/// the installed RenvaZa, and runs installs, repairs and removals silently, handing the
/// installer's messages on through its events (raised on the installer's thread).
/// </summary>
public sealed class MsiInstaller : IDisposable
{
    /// <summary>
    /// The package's UpgradeCode. It is fixed here, so the installed RenvaZa is found with no
    /// package on board too.
    /// </summary>
    const string UpgradeCode = "{36FCEC86-1FF4-4C27-9E69-168180F199BB}";
    const string PackageResource = "RenvaZa.msi";
    const string ServiceName = "RenvaZaService"; // shown as "RenvaZa Service"
    const string AppProcess = "renvaza_client";

    const uint ErrorMoreData = 234;
    const int IdOk = 1, IdCancel = 2;
    const int UiLevelNone = 2;
    const int StateAbsent = 2;

    // INSTALLMESSAGE kinds: the top byte of a message's type.
    const uint KindMask = 0xFF000000, FatalExit = 0, Error = 0x01000000, User = 0x03000000,
        InfoKind = 0x04000000, ActionStart = 0x08000000, ActionDataKind = 0x09000000, ProgressKind = 0x0A000000;
    // INSTALLLOGMODE bits: 1 shifted by the kind. The handler takes the kinds above; the log takes
    // what msiexec's /l*v writes.
    const uint Handled = 1 | 1 << 1 | 1 << 3 | 1 << 4 | 1 << 8 | 1 << 9 | 1 << 10;
    const uint VerboseLog = 0x1F9F;

    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
    delegate int UiHandler(IntPtr context, uint messageType, string message);

    delegate uint Reader(StringBuilder buffer, ref uint size);

    readonly string _package;
    readonly UiHandler _handler; // kept here so the collector leaves it while msi.dll holds it
    readonly IntPtr _previousHandler;
    volatile bool _cancel;

    public event Action<string> ActionStarted, ActionData, Info, Progress;

    public bool HasPackage => _package != null;
    public string Version { get; private set; }
    public string ProductCode { get; private set; }
    public long InstalledBytes { get; private set; }
    public string InstalledVersion { get; }
    public string InstalledCode { get; }
    public string LastError { get; private set; }
    public string Notice { get; private set; }
    public string LogPath { get; private set; }

    public MsiInstaller()
    {
        InstalledCode = FindInstalled();
        if (InstalledCode != null)
            InstalledVersion = ProductInfo(InstalledCode, "VersionString");

        using (var resource = typeof(MsiInstaller).Assembly.GetManifestResourceStream(PackageResource))
            if (resource != null)
            {
                _package = Path.Combine(Path.GetTempPath(), "RenvaZa-" + Guid.NewGuid().ToString("N") + ".msi");
                using (var file = File.Create(_package)) resource.CopyTo(file);
                try { ReadPackage(); }
                catch { File.Delete(_package); throw; }
            }

        MsiSetInternalUI(UiLevelNone, IntPtr.Zero);
        _handler = OnMessage;
        _previousHandler = MsiSetExternalUI(Marshal.GetFunctionPointerForDelegate(_handler), Handled, IntPtr.Zero);
    }

    void ReadPackage()
    {
        Check(MsiOpenDatabase(_package, IntPtr.Zero /* read only */, out var db));
        try
        {
            Query(db, "SELECT `Property`, `Value` FROM `Property`", record =>
            {
                switch (RecordText(record, 1))
                {
                    case "ProductCode": ProductCode = RecordText(record, 2); break;
                    case "ProductVersion": Version = RecordText(record, 2); break;
                }
            });
            Query(db, "SELECT `FileSize` FROM `File`", record => InstalledBytes += MsiRecordGetInteger(record, 1));
        }
        finally { MsiCloseHandle(db); }
    }

    static void Query(uint db, string sql, Action<uint> row)
    {
        Check(MsiDatabaseOpenView(db, sql, out var view));
        try
        {
            Check(MsiViewExecute(view, 0));
            while (MsiViewFetch(view, out var record) == 0)
                try { row(record); }
                finally { MsiCloseHandle(record); }
        }
        finally { MsiCloseHandle(view); }
    }

    static void Check(uint result)
    {
        if (result != 0)
            throw new InvalidOperationException("Windows Installer couldn't read the package (error " + result + ").");
    }

    static string RecordText(uint record, uint field) =>
        Read((StringBuilder buffer, ref uint size) => MsiRecordGetString(record, field, buffer, ref size));

    static string ProductInfo(string product, string property) =>
        Read((StringBuilder buffer, ref uint size) => MsiGetProductInfo(product, property, buffer, ref size));

    // Reads a string into a buffer, once more with a bigger one when the first was too small.
    static string Read(Reader read)
    {
        var size = 260u;
        var buffer = new StringBuilder((int)size);
        var result = read(buffer, ref size);
        if (result == ErrorMoreData)
        {
            buffer.Capacity = (int)++size;
            result = read(buffer, ref size);
        }
        return result == 0 ? buffer.ToString() : null;
    }

    static string FindInstalled()
    {
        var code = new StringBuilder(39);
        return MsiEnumRelatedProducts(UpgradeCode, 0, 0, code) == 0 ? code.ToString() : null;
    }

    int OnMessage(IntPtr context, uint messageType, string message)
    {
        switch (messageType & KindMask)
        {
            // These carry buttons; 0 lets the silent internal UI take its default.
            case FatalExit:
            case Error: LastError = message; return 0;
            case User: Notice = message; return 0;
            case ActionStart: ActionStarted?.Invoke(message); break;
            case ActionDataKind: ActionData?.Invoke(message); break;
            case InfoKind: Info?.Invoke(message); break;
            case ProgressKind: Progress?.Invoke(message); break;
        }
        // After Cancel every such message is answered so, until the run returns 1602.
        return _cancel ? IdCancel : IdOk;
    }

    public void Cancel() => _cancel = true;

    public uint Install(SetupChoices choices)
    {
        // The package puts RENVAZA inside INSTALLPARENT.
        var properties = "INSTALLPARENT=\"" + choices.Parent + "\"";
        if (choices.Full) properties += " SERVICEMODE=1";
        if (choices.Desktop) properties += " DESKTOPSHORTCUT=1";
        if (choices.StartMenu) properties += " STARTMENUSHORTCUT=1";
        return Run(() => MsiInstallProduct(_package, properties));
    }

    // Repair is offered only when this package is the installed product, and files that are
    // missing come from it rather than from the %TEMP% copy the first install ran from.
    public uint Repair() =>
        Run(() => MsiInstallProduct(_package, "REINSTALL=ALL REINSTALLMODE=omus"));

    public uint Remove() =>
        Run(() => MsiConfigureProduct(InstalledCode, 0, StateAbsent));

    uint Run(Func<uint> run)
    {
        LastError = Notice = null;
        _cancel = false;
        LogPath = Path.Combine(Path.GetTempPath(), "RenvaZaSetup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        MsiEnableLog(VerboseLog, LogPath, 0);
        return run();
    }

    public static string DefaultParent() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");

    public static string InstalledFolder()
    {
        var code = FindInstalled();
        var folder = code is null ? null : ProductInfo(code, "InstallLocation");
        return string.IsNullOrEmpty(folder) ? null : folder;
    }

    public static ServiceState Service()
    {
        using var service = new ServiceController(ServiceName);
        try
        {
            return service.Status == ServiceControllerStatus.Running ? ServiceState.Running : ServiceState.Stopped;
        }
        catch (InvalidOperationException) // no such service
        {
            return ServiceState.NotInstalled;
        }
    }

    /// <summary>
    /// The folder of the service's registered program, else where the package puts it.
    /// </summary>
    public static string ServiceFolder()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
        if (key?.GetValue("ImagePath") is string image && image.Length > 0)
        {
            // A quoted path may be followed by arguments.
            var program = image[0] == '"' ? image.Split('"')[1] : image;
            var folder = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(program));
            if (!string.IsNullOrEmpty(folder)) return folder;
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenvaZa Service");
    }

    public static List<Process> RunningApp() => new(Process.GetProcessesByName(AppProcess));

    /// <summary>
    /// Asks each running app to close, waits a little, then ends those left.
    /// </summary>
    public static void CloseRunningApp()
    {
        var running = RunningApp();
        foreach (var app in running) app.CloseMainWindow();
        foreach (var app in running)
            try
            {
                if (!app.WaitForExit(3000)) app.Kill();
            }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception) { /* gone already */ }
    }

    public void Dispose()
    {
        MsiSetExternalUI(_previousHandler, 0, IntPtr.Zero);
        if (_package is null) return;
        try { File.Delete(_package); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* %TEMP% gets cleaned later */ }
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiOpenDatabase(string path, IntPtr persist, out uint database);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);

    [DllImport("msi.dll")]
    static extern uint MsiViewExecute(uint view, uint record);

    [DllImport("msi.dll")]
    static extern uint MsiViewFetch(uint view, out uint record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint size);

    [DllImport("msi.dll")]
    static extern int MsiRecordGetInteger(uint record, uint field);

    [DllImport("msi.dll")]
    static extern uint MsiCloseHandle(uint handle);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productCode);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiGetProductInfo(string product, string property, StringBuilder value, ref uint size);

    [DllImport("msi.dll")]
    static extern int MsiSetInternalUI(int level, IntPtr window);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr MsiSetExternalUI(IntPtr handler, uint filter, IntPtr context);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiEnableLog(uint mode, string file, uint attributes);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiInstallProduct(string package, string commandLine);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiConfigureProduct(string product, int level, int state);
}
