/*
 * Async file pickers for one file, many files, a save target or a folder. Single-path results are
 * nullable, OpenFilesAsync returns an array, and each title parameter has a default.
 */
namespace SAPGuard.Core.Interfaces;

public interface IFileDialogService
{
    Task<string?> OpenFileAsync(string filter, string title = "Open File");
    Task<string[]> OpenFilesAsync(string filter, string title = "Open Files");
    Task<string?> SaveFileAsync(string filter, string defaultFileName, string title = "Save File");
    Task<string?> OpenFolderAsync(string title = "Select Folder");
}
