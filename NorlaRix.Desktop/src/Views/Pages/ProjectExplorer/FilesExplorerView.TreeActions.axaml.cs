/*
 * Routes pointer and selection events on a file tree to the view model: selecting or
 * double-tapping a file opens it, middle-clicking closes it, and right-clicking shows a context
 * menu with open, close, copy path, reveal and delete actions. Each handler walks up from the
 * event source to the enclosing TreeViewItem and reads its FileNode DataContext, and every handler
 * skips directory nodes. Commands run without being awaited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using System;
using NorlaRix.Core.Abstractions.Explorer;
using NorlaRix.Core.Mac;
using NorlaRix.Core.Windows;
using NorlaRix.Core.Logging;
using NorlaRix.Desktop.Helpers;
using NorlaRix.Desktop.Services.Ui;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.ViewModels.Pages.ProjectExplorer;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class FilesExplorerView : UserControl
{
    /// <summary>
    /// Styled property behind RevealedNode, so it can be bound or styled; it defaults to null.
    /// </summary>
    public static readonly StyledProperty<FileNode?> RevealedNodeProperty =
        AvaloniaProperty.Register<FilesExplorerView, FileNode?>(nameof(RevealedNode));

    public FileNode? RevealedNode
    {
        get => GetValue(RevealedNodeProperty);
        set => SetValue(RevealedNodeProperty, value);
    }

    public FilesExplorerView()
    {
        InitializeComponent();
    }

    private void TreeView_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not FilesExplorerViewModel vm)
            return;

        if (e.Source is not Visual originalSource)
            return;

        // The event source is usually an inner visual such as the item's text, so the search
        // climbs to the row that carries the node.
        var treeViewItem = VisualExtensions.FindAncestorOfType<TreeViewItem>(originalSource);
        if (treeViewItem?.DataContext is not FileNode node || node.IsDirectory)
            return;

        e.Handled = true;
        // The returned Task is discarded, so the handler returns before the file has opened.
        _ = vm.OpenItemCommand.ExecuteAsync(node);
    }

    private void TreeView_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not Visual originalSource || DataContext is not FilesExplorerViewModel vm)
            return;

        var treeViewItem = VisualExtensions.FindAncestorOfType<TreeViewItem>(originalSource);
        if (treeViewItem?.DataContext is not FileNode node)
            return;

        // Only the button flags are used, so the choice of reference element does not affect the
        // result.
        var props = e.GetCurrentPoint(this).Properties;

        // 鼠标中键（滚轮点击）→ 关闭文件/编辑器
        if (props.IsMiddleButtonPressed && !node.IsDirectory)
        {
            e.Handled = true;
            _ = vm.CloseItemCommand.ExecuteAsync(node);
            return;
        }

        // 右键 → 显示上下文菜单（文件节点）
        if (props.IsRightButtonPressed && !node.IsDirectory)
        {
            e.Handled = true;
            ShowNodeContextMenu(node, vm);
        }
    }

    private void ShowNodeContextMenu(FileNode node, FilesExplorerViewModel vm)
    {
        var menu = new ContextMenu();
        menu.Items.Add(CreateMenuItem(Tr.Get("ExplorerCtx_Open"), () => _ = vm.OpenItemCommand.ExecuteAsync(node)));
        menu.Items.Add(CreateMenuItem(Tr.Get("ExplorerCtx_Close"), () => _ = vm.CloseItemCommand.ExecuteAsync(node)));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem(Tr.Get("ExplorerCtx_CopyPath"), () => CopyPath(node.Path)));
        menu.Items.Add(CreateMenuItem(Tr.Get("ExplorerCtx_ShowInFinder"), () => ShowInFinder(node.Path)));
        menu.Items.Add(new Separator());
        // Delete goes through DeleteFileAsync, which closes the file before removing it from disk.
        menu.Items.Add(CreateMenuItem(Tr.Get("ExplorerCtx_Delete"), () => _ = DeleteFileAsync(node, vm)) );
        menu.Open(this);
    }

    private static MenuItem CreateMenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, e) =>
        {
            // Marking the click handled keeps it from bubbling further up the menu.
            e.Handled = true;
            action();
        };
        return item;
    }

    private static async System.Threading.Tasks.Task DeleteFileAsync(FileNode node, FilesExplorerViewModel vm)
    {
        // The close command is awaited so the file's editor is closed before the file is deleted.
        if (!node.IsDirectory)
            await vm.CloseItemCommand.ExecuteAsync(node);

        try
        {
            // The tree is reloaded only if the delete succeeds; a failure is logged and the tree
            // is left unchanged.
            System.IO.File.Delete(node.Path);
            vm.LoadRootCommand.Execute(null);
        }
        catch (Exception ex)
        {
            var logger = App.CreateLoggerForType<FilesExplorerView>();
            logger.Error(ex, "Failed to delete file {Path}", node.Path);
        }
    }

    private void OnTreeItemPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // This runs for every property change on an item, so selecting a file also opens it, and a
        // later double-tap on that file opens it again.
        if (e.Property == TreeViewItem.IsSelectedProperty
            && sender is TreeViewItem { IsSelected: true, DataContext: FileNode { IsDirectory: false } node }
            && DataContext is FilesExplorerViewModel vm)
        {
            _ = vm.OpenItemCommand.ExecuteAsync(node);
        }
    }
}
