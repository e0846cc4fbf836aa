using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.ViewModels
{
    // Search pill ViewModel managing pill states and dropdown interactions
    public partial class SearchPillViewModel : ViewModelBase
    {
        // Static text context (e.g., "Location", "Date")
        public string Text { get; }
        
        // Metadata field this pill searches (e.g., "location", "dateCreated")
        public string MetadataField { get; }

        // Selected value for this pill (bound by dropdown)
        [ObservableProperty]
        private string? _selectedValue;

        // Whether this pill's dropdown is currently open
        [ObservableProperty]
        private bool _isValueSelectorOpen;

        // Available values for this pill (e.g., existing locations)
        public ObservableCollection<string> AvailableValues { get; }
        
        // Whether this pill has available values to choose from
        public bool HasValues => AvailableValues.Count > 0;

        // The display text for this pill
        public string DisplayText => Text + ":";

        // Event raised when this pill requests removal
        public event Action<SearchPillViewModel>? RemoveRequested;

        // Event raised when a value is selected
        public event Action<SearchPillViewModel>? ValueSelected;

        public SearchPillViewModel(string text, string metadataField, IReadOnlyList<string>? availableValues = null)
        {
            Text = text;
            MetadataField = metadataField;
            // Copies the given values, so later changes to the caller's list do not reach this
            // pill; null gives an empty list, which makes HasValues false.
            AvailableValues = availableValues != null 
                ? new ObservableCollection<string>(availableValues) 
                : new ObservableCollection<string>();
        }

        // Called when the user selects a value from this pill's dropdown
        partial void OnSelectedValueChanged(string? value)
        {
            // Notify that DisplayText changed
            OnPropertyChanged(nameof(DisplayText));
            
            // Close dropdown after selection
            if (value != null)
            {
                // Closing here runs the close handler, but SelectedValue is already set by then,
                // so the pill is not removed.
                IsValueSelectorOpen = false;
                // Raised after the dropdown closes; setting the value to null closes nothing and
                // raises nothing.
                ValueSelected?.Invoke(this);
            }
        }
        
        // Handle dropdown open/close state changes
        partial void OnIsValueSelectorOpenChanged(bool oldValue, bool newValue)
        {
            // When dropdown closes, check if we should remove the pill
            if (oldValue && !newValue)
            {
                // Remove if pill was closed and has no selection
                if (SelectedValue == null && HasValues)
                {
                    // Fires only when the dropdown goes from open to closed with nothing chosen
                    // and choices were offered; a pill without values is never removed this way.
                    RemoveRequested?.Invoke(this);
                }
            }
        }
    }
}
