/*
 * Wraps a domain storage model for a sidebar list entry, copying its name and label once into
 * observable properties while reading Id and Identifier live from the model. Online state drives
 * both the icon and text brushes through SetOnline, and a spinner shows while jobs run or loading
 * is in progress.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using UI.ViewModels.Interfaces;
using UI.Helpers;
using Avalonia.Media;
using Localization;
using UI.Messages.Sidebar;
using CommunityToolkit.Mvvm.Messaging;

namespace UI.ViewModels
{
    public partial class StorageViewModel : ViewModelBase, ISidebarListItem
    {
        public readonly Domain.Models.StorageModel StorageModel;

        [ObservableProperty]
        private string _name;

        [ObservableProperty]
        private string _label;

        // Formatted display label for UI
        [ObservableProperty]
        private string _displayLabel;

        [ObservableProperty]
        private IBrush _iconForegroundBrush;

        [ObservableProperty]
        private IBrush _textForegroundBrush;

        [ObservableProperty]
        private bool _isOnline;

        /// <summary>
        /// Each change to this flag also raises a change for IsSpinnerVisible, so the derived
        /// property refreshes without its own backing field.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSpinnerVisible))]
        private bool _hasRunningJobs;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSpinnerVisible))]
        private bool _isLoading;

        /// <summary>
        /// Visible when either flag is true; for example, no running jobs but loading true still
        /// shows the spinner.
        /// </summary>
        public bool IsSpinnerVisible => HasRunningJobs || IsLoading;

        // Generic properties for ISidebarListItem
        public string IconPath => "avares://" + App.AssemblyName + "/Assets/SVG/storage.svg";
        /// <summary>
        /// Unlike Name and Label, which are snapshots taken in the constructor, these read through
        /// to the model on every access.
        /// </summary>
        public Domain.Models.StorageId Id => StorageModel.Id;
        public Domain.Models.StorageIdentifier Identifier => StorageModel.Identifier;

        public StorageViewModel(Domain.Models.StorageModel storageModel)
        {
            StorageModel = storageModel;

            // initializing safety net for not accessing the StorageModel, after the viewmodel was initialized
            IconForegroundBrush = UIDefines.WhiteTransparent85SolidColorBrush;
            TextForegroundBrush = UIDefines.WhiteTransparent85SolidColorBrush;
            Name = storageModel.Name;
            Label = storageModel.Label;
            DisplayLabel = storageModel.Label;
            // Starts every storage as offline, which replaces the brushes set just above with the
            // offline pair from UIDefines.
            SetOnline(false);
        }

        public void SetRunningJobsState(bool hasRunningJobs)
        {
            HasRunningJobs = hasRunningJobs;
        }

        public void SetLoadingState(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public void SetOnline(bool isOnline)
        {
            IsOnline = isOnline;
            // Setting IsOnline directly would leave the brushes unchanged; going through here
            // keeps state and colors in step.
            SetIconColor(isOnline);
        }

        void SetIconColor(bool isOnline)
        {
            IconForegroundBrush = UIDefines.GetIconForegroundBrush(isOnline);
            TextForegroundBrush = UIDefines.GetTextForegroundBrush(isOnline);
        }
    }
}
