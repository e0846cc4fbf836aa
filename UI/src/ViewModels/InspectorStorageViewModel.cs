/*
 * One storage row of the inspector, holding the label, path, tooltip and brushes shown for a
 * storage plus its online and missing flags. FilePathClicked sends a navigation message over the
 * default weak-reference messenger when an item identifier was given, and RevealInFileManager runs
 * the supplied callback only while the storage is online and the item is not missing; both send
 * the same metric before acting.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Domain.Models;
using Avalonia.Media;
using BusinessLogic.Interfaces;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Localization;
using UI.ViewModels.WebApp.Models;
using App = UI.App;
using UI.Messages.Sidebar;

namespace UI.ViewModels;

/// <summary>
/// Represents a storage for a selected item
/// </summary>
public partial class InspectorStorageViewModel : ViewModelBase
{
    private readonly IPostHogService _postHogService;
    private readonly WebAppItemIdentifier? _itemIdentifier;
    /// <summary>
    /// Callback supplied by the list view model; when null the reveal command is never enabled.
    /// </summary>
    private readonly Func<Task>? _showInFileManager;

    [ObservableProperty]
    private IBrush _iconForegroundBrush;

    [ObservableProperty]
    private IBrush _textForegroundBrush;

    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>
    /// NotifyCanExecuteChangedFor makes the reveal command re-query CanRevealInFileManager whenever
    /// this flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RevealInFileManagerCommand))]
    private bool _isMissing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RevealInFileManagerCommand))]
    private bool _isOnline;

    public bool CanNavigate => _itemIdentifier is not null;
    /// <summary>
    /// True only with a callback, an online storage and an item that is not missing; IsOnline can
    /// change later through UpdateStorage.
    /// </summary>
    private bool CanRevealInFileManager => _showInFileManager is not null && IsOnline && !IsMissing;
    public string ShowInFileManagerText => Localized.WebAppContextMenuShowInExplorer;

    /// <summary>
    /// Gets or sets the label of the storage
    /// </summary>
    public string? StorageLabel { get; set; }

    /// <summary>
    /// Gets or sets the path for the file or item
    /// </summary>
    public string? ItemPath { get; set; }

    /// <summary>
    /// Gets or sets the tooltip for this item
    /// </summary>
    public string? ToolTip { get; set; }

    /// <summary>
    /// The storage in which this item is stored
    /// </summary>
    public StorageId StorageId { get; private set; }

    public string StorageIconPath => $"avares://{App.AssemblyName}/Assets/SVG/storage.svg";

    public InspectorStorageViewModel(
        string storageLabel,
        string itemPath,
        IBrush iconForegroundBrush,
        IBrush textForegroundBrush,
        StorageId storageId,
        bool isMissing,
        IPostHogService postHogService,
        string? toolTip = null,
        WebAppItemIdentifier? itemIdentifier = null,
        bool isOnline = false,
        Func<Task>? showInFileManager = null)
    {
        // Backing fields are set directly so construction raises no change notifications.
        _iconForegroundBrush = iconForegroundBrush;
        _textForegroundBrush = textForegroundBrush;
        StorageLabel = storageLabel;
        ItemPath = itemPath;
        ToolTip = toolTip;
        StorageId = storageId;
        _isMissing = isMissing;
        _isOnline = isOnline;
        _postHogService = postHogService;
        _itemIdentifier = itemIdentifier;
        _showInFileManager = showInFileManager;
    }

    /// <summary>
    /// Goes through the generated properties so bound views repaint with the new brushes.
    /// </summary>
    public void SetIconColor(IBrush iconForegroundBrush, IBrush textForegroundBrush)
    {
        IconForegroundBrush = iconForegroundBrush;
        TextForegroundBrush = textForegroundBrush;
    }

    [RelayCommand]
    private void FilePathClicked()
    {
        // Rows built for a multi-item selection have no identifier, so a click does nothing and
        // sends no metric.
        if (_itemIdentifier is null)
        {
            return;
        }

        _postHogService.SendMetaDataMetric("file_path_clicked");
        WeakReferenceMessenger.Default.Send(new NavigateToLocationMessage(StorageId, _itemIdentifier));
    }

    [RelayCommand(CanExecute = nameof(CanRevealInFileManager))]
    private async Task RevealInFileManagerAsync()
    {
        // Repeats the CanExecute test so a direct call while the command is disabled does nothing.
        if (!CanRevealInFileManager || _showInFileManager is null)
        {
            return;
        }

        // Same metric name as a path click, so both actions are counted together.
        _postHogService.SendMetaDataMetric("file_path_clicked");
        await _showInFileManager();
    }
}
