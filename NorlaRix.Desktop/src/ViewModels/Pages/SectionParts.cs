namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>One entry of a section's page-size dropdown; <see cref="int.MaxValue"/> is "All".</summary>
public sealed record PageSizeOption(string Label, int Value)
{
    public override string ToString() => Label;
}

/// <summary>What an app scope does with a row that has no file to attribute.</summary>
public enum NoFilePolicy
{
    /// <summary>Keep it: it belongs to the whole repository.</summary>
    KeepAsWholeRepo,
    /// <summary>Drop it, and count it as unattributed.</summary>
    DropAndCount,
}

/// <summary>A row an app scope can attribute to an app by its file.</summary>
public interface IAppAttributed
{
    /// <summary>The row's file, or empty when it has none.</summary>
    string AbsolutePath { get; }

    /// <summary>Set by the scope when the file is infrastructure shared by every app.</summary>
    bool IsShared { get; set; }
}

/// <summary>One folder chip under a section header: a folder and how many of the section's files sit in it.</summary>
public sealed record FolderChipViewModel(string Folder, int Count)
{
    public string CountText => Count.ToString();
}

/// <summary>The three families of sections the Files tab groups files into.</summary>
public enum FilesSectionFamily
{
    Role,
    Feature,
    Surface,
}
