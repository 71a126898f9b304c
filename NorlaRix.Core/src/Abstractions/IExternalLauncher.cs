namespace NorlaRix.Core.Abstractions;

public interface IExternalLauncher
{
    /// <summary>True when a code editor is present, so "Open in editor" has a real target.</summary>
    bool IsEditorAvailable { get; }

    /// <summary>Opens the file in a code editor at the given line.</summary>
    void OpenInEditor(string filePath, int line = 1);
    /// <summary>
    /// Shows the file in the system file manager.
    /// </summary>
    void RevealInFileManager(string filePath);

    /// <summary>Opens a whole folder in the editor.</summary>
    void OpenFolderInEditor(string directoryPath);

    /// <summary>Opens a terminal at the directory.</summary>
    void OpenTerminal(string directoryPath);
}
