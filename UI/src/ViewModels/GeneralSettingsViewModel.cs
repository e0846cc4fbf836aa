/*
 * Exposes the thumbnail offset and size as editable text, plus three confirmation-suppression
 * flags. Parsed values are checked and then written back to settings. The reset commands clear the
 * flags both in settings and in the bound properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;


namespace UI.ViewModels;


public partial class GeneralSettingsViewModel : ViewModelBase
{
    private readonly Settings.ISettings _settings;

    [ObservableProperty]
    private string _thumbnailOffset;

    [ObservableProperty]
    private string _thumbnailSize;

    [ObservableProperty]
    private bool _storageAlertSuppressed;

    [ObservableProperty]
    private bool _collectionAlertSuppressed;

    [ObservableProperty]
    private bool _hideClipAlertSuppressed;


    /// <summary>
    /// The watermarks show the defaults, which are exactly what gets stored when a box is left
    /// empty.
    /// </summary>
    public string ThumbnailOffsetWatermark => 
        Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_OFFSET_DEFAULT.ToString();
    public string ThumbnailSizeWatermark =>
        Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_SIZE_DEFAULT.ToString();


    public GeneralSettingsViewModel(Settings.ISettings settings)
    {
        _settings = settings;

        // Fields are assigned directly so the change handlers do not fire while the view model
        // loads.
        _thumbnailOffset = _settings.GeneralSettingsThumbnailOffset.ToString();
        _thumbnailSize = _settings.GeneralSettingsThumbnailSize.ToString();

        _storageAlertSuppressed = _settings.SuppressRemoveStorageConfirmation;
        _collectionAlertSuppressed = _settings.SuppressRemoveCollectionConfirmation;
        _hideClipAlertSuppressed = _settings.SuppressHideClipConfirmation;
    }


    partial void OnThumbnailOffsetChanged(string value)
    {
        // Empty text stores the default but leaves the box empty, so the watermark stays visible.
        if (string.IsNullOrEmpty(value))
        {
            _settings.SetGeneralSettingsThumbnailOffset(Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_OFFSET_DEFAULT);
            return;
        }

        // Text that is not a number or is negative is ignored, and the setting keeps its previous
        // value. For example, "-5" is never saved.
        if (int.TryParse(value, out var offsetValue) && offsetValue >= 0)
        {
            // Assigning the field normalizes the stored text ("007" becomes "7") without raising
            // another change notification.
            _thumbnailOffset = offsetValue.ToString();

            _settings.SetGeneralSettingsThumbnailOffset(offsetValue);
        }
    }


    partial void OnThumbnailSizeChanged(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            _settings.SetGeneralSettingsThumbnailSize(Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_SIZE_DEFAULT);
            return;
        }

        // The accepted range is 256 to 4096 inclusive: "300" is saved, while "100" or "5000"
        // leaves the setting unchanged.
        if (int.TryParse(value, out var sizeValue) && sizeValue >= 256 && sizeValue <= 4096)
        {
            _thumbnailSize = sizeValue.ToString();

            _settings.SetGeneralSettingsThumbnailSize(sizeValue);
        }
    }


    [RelayCommand]
    private void ResetStorageAlert()
    {
        _settings.SetSuppressRemoveStorageConfirmation(false);
        // Setting the property, not the field, raises a notification so the bound control updates.
        StorageAlertSuppressed = false;
    }


    [RelayCommand]
    private void ResetCollectionAlert()
    {
        _settings.SetSuppressRemoveCollectionConfirmation(false);
        CollectionAlertSuppressed = false;
    }


    [RelayCommand]
    private void ResetHideClipAlert()
    {
        _settings.SetSuppressHideClipConfirmation(false);
        HideClipAlertSuppressed = false;
    }


    [RelayCommand]
    private void ResetAllAlerts()
    {
        // The offline drag alert has no property here, so resetting it changes only the stored
        // setting.
        ResetStorageAlert();
        ResetCollectionAlert();
        ResetHideClipAlert();
        _settings.SetSuppressOfflineDragAlert(false);
    }
}
