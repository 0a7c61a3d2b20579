/*
 * Looks for a helper executable with a fixed name in a given folder and deletes it. Remove calls
 * Find first, so a missing file, a link or a directory counts as success. Error gets a reason only
 * when a real deletion attempt fails.
 */
namespace BraroLix;

internal static class LegacyHelper
{
    public const string FileName = "SoundVolumeView.exe";

    // The helper if one is present, only when it is a plain file in the folder given, with the right name,
    // so nothing is chosen by following a link somewhere else.
    public static string? Find(string folder)
    {
        try
        {
            var fullFolder = Path.GetFullPath(folder);
            var info = new FileInfo(Path.Combine(fullFolder, FileName));
            // ReparsePoint excludes symbolic links and junctions even when they carry the expected
            // name.
            if (!info.Exists || (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return null;
            // Trimming the separator makes "C:\App\" compare equal to "C:\App", the form
            // GetDirectoryName returns.
            return string.Equals(Path.GetDirectoryName(info.FullName), fullFolder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ? info.FullName : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    public static bool Remove(string folder, out string? error)
    {
        error = null;
        var path = Find(folder);
        if (path is null) return true;
        try
        {
            File.Delete(path);
            // Delete can return without error while the file still exists, so its existence is
            // checked again.
            if (!File.Exists(path)) return true;
            error = "the file is still there";
        }
        catch (UnauthorizedAccessException) { error = "Windows denied access. The file may be read-only or in use"; }
        catch (IOException) { error = "the file is in use. Close any program that is using it"; }
        // Reached only after error has been set by one of the failure paths above.
        return false;
    }
}
