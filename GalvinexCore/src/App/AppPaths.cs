/*
 * AppPaths resolves the data and log folders once, when it is first used, and creates each one. A
 * GALVINEX_DATA_DIR variable that is not empty replaces both folders. When the data folder is
 * missing, WithOldSettings first copies a settings file across from the OldFolderName folder.
 * CrashGuard keeps one mark file per part. Enter writes the mark before a part starts and Leave
 * removes it after. A mark found by the next run's constructor means that run ended in between,
 * and the part counts as Tripped until Forgive.
 */
namespace Galvinex.Core.App;

/// <summary>
/// Where this machine keeps what belongs to this machine.
/// </summary>
public static class AppPaths
{
    /// <summary>The folder this build keeps its things in.</summary>
    public const string FolderName = "GalvinexiPhone";

    /// <summary>
    /// The name this program has had before, kept so the settings are not
    /// lost with it.
    /// </summary>
    public const string OldFolderName = "PultiPhone";

    /// <summary>
    /// Everything written for this machine.
    ///
    /// Not preferences: which phone is paired with this machine is not the
    /// same for another machine of the same account, and neither is the
    /// window's size, which follows the display.
    /// </summary>
    public static string Data { get; } = Make(
        Environment.GetEnvironmentVariable("GALVINEX_DATA_DIR")
        is { Length: > 0 } d ? d
        : WithOldSettings(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));

    /// <summary>
    /// Where the log goes: on a Mac, under Library/Logs.
    /// </summary>
    public static string Logs { get; } = Make(
        Environment.GetEnvironmentVariable("GALVINEX_DATA_DIR")
        is { Length: > 0 } d2 ? d2
        : OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Logs", FolderName)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName));

    /// <summary>
    /// Sits under Data, so it follows the variable's override too.
    /// </summary>
    public static string SettingsFile => Path.Combine(Data, "settings.txt");

    public static string LogFile => Path.Combine(Logs, "log.txt");

    /// <summary>
    /// Where screenshots and recordings are saved by default.
    ///
    /// The Desktop, where a screenshot is whatever ⌘⇧4 put there.
    /// </summary>
    public static string Pictures =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) is { Length: > 0 } d
        && Directory.Exists(d) ? d : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Copies only when the new folder is absent and the old settings file exists. The new folder's
    /// path is returned either way.
    /// </summary>
    private static string WithOldSettings(string root)
    {
        string folder = Path.Combine(root, FolderName);
        try
        {
            string old = Path.Combine(root, OldFolderName, "settings.txt");
            if (!Directory.Exists(folder) && File.Exists(old))
            {
                // Build the folder beside its destination and give it that
                // name at once: started in the place itself, the folder
                // appears holding a settings file not yet written, and the
                // copy then meets a directory already there.
                string building = folder + ".moving";
                // A .moving folder left by an interrupted copy is cleared first.
                if (Directory.Exists(building)) Directory.Delete(building, recursive: true);
                Directory.CreateDirectory(building);
                File.Copy(old, Path.Combine(building, "settings.txt"), overwrite: true);
                Directory.Move(building, folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read-only home, no rights: the folder built afresh, as before.
        }
        // Returned even when copying failed, and Make then creates the folder empty.
        return folder;
    }

    /// <summary>
    /// Failure is swallowed, so the path is returned whether or not the folder exists.
    /// </summary>
    private static string Make(string folder)
    {
        // A folder that cannot be made means nothing can be written, and the
        // program still starts and still does its job.
        try { Directory.CreateDirectory(folder); }
        catch (Exception) { /* same as above */ }
        return folder;
    }
}

/// <summary>
/// Which part of the last run was starting when it ended.
/// </summary>
public sealed class CrashGuard
{
    /// <summary>
    /// Created again by Enter when writing a mark.
    /// </summary>
    private readonly string _folder;
    private readonly Action<string> _log;
    /// <summary>
    /// Parts whose mark was found at construction; locked on each read and change, and compared by
    /// exact case.
    /// </summary>
    private readonly HashSet<string> _tripped = new(StringComparer.Ordinal);

    public CrashGuard(string folder, Action<string> log, params string[] parts)
    {
        _folder = folder;
        _log = log;
        foreach (string part in parts)
        {
            try
            {
                // Any failure for one part is ignored, and the remaining parts are still checked.
                if (!File.Exists(Mark(part))) continue;
                _tripped.Add(part);
                _log($"[guard] the last run ended while starting '" + part +
                     "'; it is not started by itself this time");
            }
            catch (Exception) { }
        }
    }

    /// <summary>Whether the last run's mark for this part is still standing.</summary>
    public bool Tripped(string part) { lock (_tripped) return _tripped.Contains(part); }

    /// <summary>
    /// Lets the part start by itself again and takes its mark away.
    /// </summary>
    public void Forgive(string part)
    {
        // Forgive clears both the in-memory trip and the file on disk.
        lock (_tripped) _tripped.Remove(part);
        Remove(part);
    }

    /// <summary>
    /// Only whether the file exists is read back; the timestamp it holds is never read.
    /// </summary>
    public void Enter(string part)
    {
        // A folder that will not take the mark means the part is not guarded
        // this time: the program starts, with a line saying so.
        try { Directory.CreateDirectory(_folder); File.WriteAllText(Mark(part), DateTime.Now.ToString("s")); }
        catch (Exception ex) { _log("[guard] could not write the mark for '" + part + "': " + ex.Message); }
    }

    /// <summary>
    /// Leave deletes the mark but leaves _tripped alone, so Tripped stays true for this run until
    /// Forgive.
    /// </summary>
    public void Leave(string part) => Remove(part);

    private void Remove(string part)
    {
        // No mark to take is nothing lost: either none was written, or the
        // folder that held it is the thing this is about.
        try { File.Delete(Mark(part)); }
        catch (Exception) { }
    }

    /// <summary>
    /// A part "camera" gives starting-camera.mark in the folder.
    /// </summary>
    private string Mark(string part) => Path.Combine(_folder, "starting-" + part + ".mark");
}
