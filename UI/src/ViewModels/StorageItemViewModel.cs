/*
 * Wraps a StorageItemModel for the UI. Identifiers, path, creation date and size read through to
 * the model, FileState is an observable copy, and PlatformPath is built once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Domain.Models;
using Domain.Types;

namespace UI.ViewModels;

public partial class StorageItemViewModel : ViewModelBase
{
    private readonly StorageItemModel _storageItemModel;

    [ObservableProperty] private FileState _fileState;

    public StorageItemModel StorageItemModel => _storageItemModel;
    public StorageId StorageId => _storageItemModel.StorageId;
    public ItemId ItemId => _storageItemModel.ItemId;
    public NormalizedPath NormalizedItemPath => _storageItemModel.NormalizedItemPath;
    public PlatformPath PlatformPath { get; private set; }
    public DateTime CreationDate => _storageItemModel.CreationDate;
    public long FileSize => _storageItemModel.FileSize;

    public StorageItemViewModel(StorageItemModel storageItemModel)
    {
        _storageItemModel = storageItemModel;
        // Starts from the model's state; later changes to FileState are not written back to the
        // model here.
        _fileState = storageItemModel.FileState;
        // Derived once from the normalized path and not recomputed afterwards.
        PlatformPath = new PlatformPath(_storageItemModel.NormalizedItemPath);
    }
}
