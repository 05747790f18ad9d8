/*
 * Stores the app's data as JSON with DataContractJsonSerializer in one folder: the constructor's
 * folder if given, otherwise a folder on the F:\ drive root when that drive exists and accepts it,
 * or else one under local application data. Load must come before normal use. It creates the
 * folder and, when the assembly version differs from the stored marker, copies the data files into
 * a timestamped snapshot with SHA-256 hashes. It then reads data.json or, when that file is
 * absent, imports the first readable data.json from the legacy folders. Save replaces data.json
 * through a temp file and keeps the previous copy as the backup, reporting failure through
 * LastError instead of throwing.
 */
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace WeekTraceV2;

internal sealed class DataStore
{
    private readonly string _folder;
    /// <summary>
    /// Searched in order by Load, and the first readable file wins. It is empty when an explicit
    /// folder is given without a legacy folder, and holds two entries on the default path.
    /// </summary>
    private readonly List<string> _legacyFolders;
    private string DataPath => Path.Combine(_folder, "data.json");
    private string BackupPath => Path.Combine(_folder, "data.backup.json");
    public string? LastError { get; private set; }
    public bool ImportedLegacyData { get; private set; }

    public DataStore(string? folder = null, string? legacyFolder = null)
    {
        if (!string.IsNullOrWhiteSpace(folder))
        {
            _folder = folder;
            _legacyFolders = string.IsNullOrWhiteSpace(legacyFolder) ? [] : [legacyFolder];
            return;
        }
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // When no F:\ folder is used, this equals the first legacy entry below; Load skips that
        // entry through PathsEqual.
        _folder = ResolveDefaultFolder(local);
        _legacyFolders = [Path.Combine(local, "WeekTraceV2"), Path.Combine(local, "WeekTrace")];
    }

    public AppData Load(IEnumerable<string> dayKeys)
    {
        Directory.CreateDirectory(_folder);
        // Runs before anything is read, so a snapshot holds the files as they were before this
        // version touched them.
        EnsureVersionSnapshot();
        AppData data;
        // An unreadable data.json falls back to the backup, so the saves that follow keep the last
        // good data instead of writing the defaults over it.
        if (File.Exists(DataPath))
            data = Deserialize(DataPath) ?? Deserialize(BackupPath) ?? AppData.CreateDefault();
        else
        {
            string? importedFrom = null;
            AppData? imported = null;
            foreach (var folder in _legacyFolders.Where(path => !PathsEqual(path, _folder)))
            {
                var path = Path.Combine(folder, "data.json");
                if (!File.Exists(path)) continue;
                imported = Deserialize(path);
                if (imported is not null) { importedFrom = path; break; }
            }
            if (imported is not null)
            {
                data = imported;
                data.Settings ??= new AppSettings();
                // Imported data came from an earlier install, so onboarding is marked as seen.
                data.Settings.OnboardingSeen = true;
                ImportedLegacyData = true;
                // The copy's name follows the source's parent folder: a file from
                // ...\WeekTraceV2\data.json becomes data.v2-local-import.json, and any other
                // legacy folder gives data.v1-import.json. An existing copy is overwritten.
                var target = string.Equals(Path.GetFileName(Path.GetDirectoryName(importedFrom!)), "WeekTraceV2", StringComparison.OrdinalIgnoreCase)
                    ? "data.v2-local-import.json"
                    : "data.v1-import.json";
                File.Copy(importedFrom!, Path.Combine(_folder, target), true);
            }
            else data = AppData.CreateDefault();
        }
        data.Normalize(dayKeys);
        // Writing data.json at once means the next Load takes the File.Exists branch and does not
        // import again.
        if (ImportedLegacyData) Save(data);
        return data;
    }

    /// <summary>
    /// Any failure to create the external folder falls back to the local folder.
    /// </summary>
    private static string ResolveDefaultFolder(string localRoot)
    {
        var external = Path.Combine(@"F:\", "周迹存档");
        if (Directory.Exists(@"F:\"))
        {
            try { Directory.CreateDirectory(external); return external; }
            catch { }
        }
        return Path.Combine(localRoot, "WeekTraceV2");
    }

    private void EnsureVersionSnapshot()
    {
        try
        {
            // ToString(3) keeps three parts, for example 2.1.0; an assembly without a version
            // gives "unknown".
            var version = typeof(DataStore).Assembly.GetName().Version?.ToString(3) ?? "unknown";
            var marker = Path.Combine(_folder, "current.version");
            var current = File.Exists(marker) ? File.ReadAllText(marker).Trim() : "";
            // A fresh folder with no marker and no data.json skips the snapshot and only writes
            // the marker.
            if (string.Equals(current, version, StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(DataPath))
            {
                var target = Path.Combine(Path.Combine(_folder, "版本备份"),
                    $"升级至V{version}前_{DateTime.Now:yyyyMMdd_HHmmss}");
                Directory.CreateDirectory(target);
                // Only these four files are snapshotted, and missing ones are skipped.
                string[] files = ["data.json", "data.backup.json", "data.v1-import.json", "data.v2-local-import.json"];
                var hashes = new List<string>();
                foreach (var file in files)
                {
                    var source = Path.Combine(_folder, file);
                    if (!File.Exists(source)) continue;
                    var destination = Path.Combine(target, file);
                    File.Copy(source, destination, true);
                    using var stream = File.OpenRead(destination);
                    // Each line is the hex hash of the copy, two spaces, then the file name, the
                    // layout sha256sum uses.
                    hashes.Add(Convert.ToHexString(SHA256.HashData(stream)) + "  " + file);
                }
                File.WriteAllLines(Path.Combine(target, "SHA256.txt"), hashes);
            }
            // The marker is written last, so if the snapshot throws, the marker stays old and the
            // snapshot is retried on the next Load.
            File.WriteAllText(marker, version);
        }
        catch { }
    }

    /// <summary>
    /// Compares full paths case-insensitively, ignoring one trailing separator, so "C:\A\" and
    /// "c:\a" match. A path that cannot be resolved counts as different.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            return string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Serializing to data.tmp first means a failed write leaves data.json untouched. The old
    /// data.json becomes the backup before it is overwritten, so the backup is always one save
    /// behind. If a step after Serialize fails, data.tmp stays and the next save overwrites it.
    /// </summary>
    public bool Save(AppData data)
    {
        LastError = null;
        try
        {
            Directory.CreateDirectory(_folder);
            var temp = Path.Combine(_folder, "data.tmp");
            Serialize(temp, data);
            if (File.Exists(DataPath)) File.Copy(DataPath, BackupPath, true);
            File.Copy(temp, DataPath, true);
            File.Delete(temp);
            return true;
        }
        catch (Exception ex) { LastError = ex.Message; return false; }
    }

    /// <summary>
    /// Returns null on any failure, including a missing file or content that is not AppData, which
    /// lets Load chain fallbacks with ??.
    /// </summary>
    private static AppData? Deserialize(string path)
    {
        try
        {
            var serializer = new DataContractJsonSerializer(typeof(AppData));
            using var stream = File.OpenRead(path);
            return serializer.ReadObject(stream) as AppData;
        }
        catch { return null; }
    }

    /// <summary>
    /// File.Create truncates an existing file, and exceptions here propagate to Save's catch.
    /// </summary>
    private static void Serialize(string path, AppData data)
    {
        var serializer = new DataContractJsonSerializer(typeof(AppData));
        using var stream = File.Create(path);
        serializer.WriteObject(stream, data);
    }
}
