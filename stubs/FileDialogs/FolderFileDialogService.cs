// Stand-in for the native open/save dialogs of SAPGuard's desktop shell (a Blazor WebView, which cannot run here).
// Every dialog "chooses" inside one folder, the FileDialogFolder setting: open-folder returns it, open-file returns
// the files in it that match the filter, save returns it joined with the suggested file name. See README.md, "Stand-ins".

using SAPGuard.Core.Interfaces;

namespace SAPGuard.Stubs.FileDialogs;

public class FolderFileDialogService : IFileDialogService
{
    private readonly string _folder;

    public FolderFileDialogService(string folder) => _folder = Path.GetFullPath(folder);

    public Task<string?> OpenFolderAsync(string title = "Select Folder") => Task.FromResult<string?>(_folder);

    public async Task<string?> OpenFileAsync(string filter, string title = "Open File") =>
        (await OpenFilesAsync(filter, title)).FirstOrDefault();

    /// <summary>The filter is "Name|*.ext": the files of the folder that match the pattern after the bar.</summary>
    public Task<string[]> OpenFilesAsync(string filter, string title = "Open Files") =>
        Task.FromResult(Directory.Exists(_folder)
            ? Directory.GetFiles(_folder, filter.Split('|').Last()).Order().ToArray()
            : []);

    public Task<string?> SaveFileAsync(string filter, string defaultFileName, string title = "Save File")
    {
        // Unlike a native save dialog, this creates the folder; the title goes unused.
        Directory.CreateDirectory(_folder);
        return Task.FromResult<string?>(Path.Combine(_folder, defaultFileName));
    }
}
