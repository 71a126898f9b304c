/*
 * Stands in where no external launcher exists: it reports no editor available, and every open,
 * reveal and terminal request does nothing.
 */
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Core.Common;

public sealed class NoopExternalLauncher : IExternalLauncher
{
	public bool IsEditorAvailable => false;

	public void OpenInEditor(string filePath, int line = 1) { }
	public void OpenFolderInEditor(string directoryPath) { }
	public void RevealInFileManager(string filePath) { }
	public void OpenTerminal(string directoryPath) { }
}
