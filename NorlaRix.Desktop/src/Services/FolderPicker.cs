/*
 * Asks the storage provider of Target for a single folder and maps the outcome to a FolderPick:
 * Cancelled when Target is unset or nothing is chosen, NoLocalPath when the folder has no local
 * filesystem path, and the path itself otherwise.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace NorlaRix.Desktop.Services;

/// <summary>The desktop take on <see cref="IFolderPicker"/>.</summary>
public sealed class FolderPicker : IFolderPicker
{
    public TopLevel? Target { get; set; }

    public async Task<FolderPick> PickAsync(string title)
    {
        if (Target is null)
        {
            return FolderPick.Cancelled;
        }

        var folders = await Target.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });

        if (folders.Count == 0)
        {
            return FolderPick.Cancelled;
        }

        var path = folders[0].TryGetLocalPath();
        return path is null ? FolderPick.NoLocalPath : FolderPick.At(path);
    }
}
