/*
 * Accepts files in two ways: dropped onto the control, or chosen in a multi-select file picker
 * opened by clicking it. Each path is filtered by the current acceptance mode, and the ones that
 * pass are reported first through the bubbling FilesDropped event and then through an optional
 * command. The static constructor registers class handlers so that drag acceptance and pointer
 * hover drive the border's solid or dashed state and its stroke brush. Hover and the preview image
 * together decide whether the clear button is visible. Clicking that button clears the preview,
 * raises PreviewCleared and runs its command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.DropZone
{
    public partial class DropZone : UserControl
    {
        /// <summary>
        /// Selects the rule IsAccepted applies to every dropped or picked path; the default All
        /// accepts any path GetLocalPath produces.
        /// </summary>
        public static readonly StyledProperty<DropZoneAcceptedTypes> AcceptedTypesProperty =
            AvaloniaProperty.Register<DropZone, DropZoneAcceptedTypes>(nameof(AcceptedTypes), DropZoneAcceptedTypes.All);

        /// <summary>
        /// Entries are compared with Path.GetExtension output, so they need the leading dot, e.g.
        /// ".png"; they also become "*"+ext picker patterns, and a null or empty list makes
        /// Extensions mode accept nothing.
        /// </summary>
        public static readonly StyledProperty<IReadOnlyList<string>?> AcceptedExtensionsProperty =
            AvaloniaProperty.Register<DropZone, IReadOnlyList<string>?>(nameof(AcceptedExtensions));

        public static readonly StyledProperty<double> BorderCornerRadiusProperty =
            AvaloniaProperty.Register<DropZone, double>(nameof(BorderCornerRadius), 12d);

        public static readonly StyledProperty<double> StrokeThicknessProperty =
            AvaloniaProperty.Register<DropZone, double>(nameof(StrokeThickness), 2d);

        /// <summary>
        /// With the defaults of 12 and 12, dashes and gaps have equal length; the code here only
        /// stores these values.
        /// </summary>
        public static readonly StyledProperty<double> DashLengthProperty =
            AvaloniaProperty.Register<DropZone, double>(nameof(DashLength), 12d);

        public static readonly StyledProperty<double> GapLengthProperty =
            AvaloniaProperty.Register<DropZone, double>(nameof(GapLength), 12d);

        /// <summary>
        /// A non-null image makes the clear button eligible to appear on hover; every change
        /// re-evaluates its visibility.
        /// </summary>
        public static readonly StyledProperty<IImage?> PreviewSourceProperty =
            AvaloniaProperty.Register<DropZone, IImage?>(nameof(PreviewSource));

        /// <summary>
        /// Executed with the same list of accepted paths after FilesDropped is raised, and only
        /// when CanExecute returns true for that list.
        /// </summary>
        public static readonly StyledProperty<ICommand?> FilesDroppedCommandProperty =
            AvaloniaProperty.Register<DropZone, ICommand?>(nameof(FilesDroppedCommand));

        /// <summary>
        /// Executed with a null parameter after the preview has been cleared.
        /// </summary>
        public static readonly StyledProperty<ICommand?> PreviewClearedCommandProperty =
            AvaloniaProperty.Register<DropZone, ICommand?>(nameof(PreviewClearedCommand));

        public static readonly RoutedEvent<FilesDroppedEventArgs> FilesDroppedEvent =
            RoutedEvent.Register<DropZone, FilesDroppedEventArgs>(nameof(FilesDropped), RoutingStrategies.Bubble);

        public static readonly RoutedEvent<RoutedEventArgs> PreviewClearedEvent =
            RoutedEvent.Register<DropZone, RoutedEventArgs>(nameof(PreviewCleared), RoutingStrategies.Bubble);

        /// <summary>
        /// Set true by OnDragOver when the payload holds at least one acceptable file, and false on
        /// drag leave, a rejected drag or a successful drop.
        /// </summary>
        public static readonly StyledProperty<bool> IsDragAcceptedProperty =
            AvaloniaProperty.Register<DropZone, bool>(nameof(IsDragAccepted));

        public static readonly StyledProperty<bool> IsHoveredProperty =
            AvaloniaProperty.Register<DropZone, bool>(nameof(IsHovered));

        /// <summary>
        /// Both direct properties are registered with a getter only, so bindings can read them but
        /// only UpdateBorderState writes them, through SetAndRaise.
        /// </summary>
        public static readonly DirectProperty<DropZone, bool> IsBorderSolidProperty =
            AvaloniaProperty.RegisterDirect<DropZone, bool>(nameof(IsBorderSolid), o => o.IsBorderSolid);

        public static readonly DirectProperty<DropZone, IBrush?> ActiveStrokeProperty =
            AvaloniaProperty.RegisterDirect<DropZone, IBrush?>(nameof(ActiveStroke), o => o.ActiveStroke);

        /// <summary>
        /// Hover changes affect both the border and the clear button, drag acceptance only the
        /// border, and the preview only the button.
        /// </summary>
        static DropZone()
        {
            IsDragAcceptedProperty.Changed.AddClassHandler<DropZone>((x, _) => x.UpdateBorderState());
            IsHoveredProperty.Changed.AddClassHandler<DropZone>((x, _) =>
            {
                x.UpdateBorderState();
                x.UpdateClearButtonVisibility();
            });
            PreviewSourceProperty.Changed.AddClassHandler<DropZone>((x, _) => x.UpdateClearButtonVisibility());
        }

        public DropZone()
        {
            InitializeComponent();

            // The hand cursor reflects that a click opens the file picker.
            Cursor = new Cursor(StandardCursorType.Hand);

            // Without AllowDrop the drag-and-drop events below are not delivered to this control.
            DragDrop.SetAllowDrop(this, true);
            // Routed handlers also catch drag events that bubble up from child elements inside the
            // zone.
            AddHandler(DragDrop.DragOverEvent, OnDragOver);
            AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
            AddHandler(DragDrop.DropEvent, OnDrop);
        }

        public DropZoneAcceptedTypes AcceptedTypes
        {
            get => GetValue(AcceptedTypesProperty);
            set => SetValue(AcceptedTypesProperty, value);
        }

        public IReadOnlyList<string>? AcceptedExtensions
        {
            get => GetValue(AcceptedExtensionsProperty);
            set => SetValue(AcceptedExtensionsProperty, value);
        }

        public double BorderCornerRadius
        {
            get => GetValue(BorderCornerRadiusProperty);
            set => SetValue(BorderCornerRadiusProperty, value);
        }

        public double StrokeThickness
        {
            get => GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public double DashLength
        {
            get => GetValue(DashLengthProperty);
            set => SetValue(DashLengthProperty, value);
        }

        public double GapLength
        {
            get => GetValue(GapLengthProperty);
            set => SetValue(GapLengthProperty, value);
        }

        public IImage? PreviewSource
        {
            get => GetValue(PreviewSourceProperty);
            set => SetValue(PreviewSourceProperty, value);
        }

        public ICommand? FilesDroppedCommand
        {
            get => GetValue(FilesDroppedCommandProperty);
            set => SetValue(FilesDroppedCommandProperty, value);
        }

        public event EventHandler<FilesDroppedEventArgs> FilesDropped
        {
            add => AddHandler(FilesDroppedEvent, value);
            remove => RemoveHandler(FilesDroppedEvent, value);
        }

        public ICommand? PreviewClearedCommand
        {
            get => GetValue(PreviewClearedCommandProperty);
            set => SetValue(PreviewClearedCommandProperty, value);
        }

        public event EventHandler<RoutedEventArgs> PreviewCleared
        {
            add => AddHandler(PreviewClearedEvent, value);
            remove => RemoveHandler(PreviewClearedEvent, value);
        }

        // Drag-accept state. Private setter: external callers can bind but can't write.
        public bool IsDragAccepted
        {
            get => GetValue(IsDragAcceptedProperty);
            private set => SetValue(IsDragAcceptedProperty, value);
        }

        // True while the pointer is inside the zone bounds.
        public bool IsHovered
        {
            get => GetValue(IsHoveredProperty);
            private set => SetValue(IsHoveredProperty, value);
        }

        // Solid border while hovered or drag-accepting, dashed otherwise.
        public bool IsBorderSolid
        {
            get => _isBorderSolid;
            private set => SetAndRaise(IsBorderSolidProperty, ref _isBorderSolid, value);
        }
        private bool _isBorderSolid;

        // Stroke brush for the border renderer, resolved from theme resources.
        public IBrush? ActiveStroke
        {
            get => _activeStroke;
            private set => SetAndRaise(ActiveStrokeProperty, ref _activeStroke, value);
        }
        private IBrush? _activeStroke;

        /// <summary>
        /// Resolves the initial stroke once the control is in the tree, where theme resources from
        /// ancestors can be found; until a flag changes, nothing else would set it.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            UpdateBorderState();
        }

        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
            IsHovered = true;
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            IsHovered = false;
        }

        /// <summary>
        /// Disks mode skips the picker entirely, and presses that start on the clear button or
        /// inside it are ignored so clearing the preview does not also open the picker.
        /// </summary>
        protected override async void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (e.Handled || AcceptedTypes == DropZoneAcceptedTypes.Disks) return;
            if (e.Source is Visual src &&
                this.FindControl<Button>("ClearPreviewButton") is { } clearBtn &&
                (ReferenceEquals(src, clearBtn) || clearBtn.IsVisualAncestorOf(src)))
            {
                return;
            }

            // Without a top level, for example when the control is detached, or without a storage
            // provider, the click does nothing.
            var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (provider == null) return;

            var options = new FilePickerOpenOptions
            {
                AllowMultiple = true,
                FileTypeFilter = BuildFileTypeFilter()
            };

            // A cancelled picker yields no items and returns here without raising anything.
            var picked = await provider.OpenFilePickerAsync(options);
            if (picked is not { Count: > 0 }) return;

            // Uses the same filter as OnDrop; when an item's URI is not absolute only its name
            // survives, and in All mode that name is still accepted.
            var paths = picked
                .Select(f => GetLocalPath(f))
                .Where(p => p != null && IsAccepted(p!))
                .Cast<string>()
                .ToList();
            if (paths.Count == 0) return;

            // The event runs before the command, and both receive the same list instance.
            RaiseEvent(new FilesDroppedEventArgs(FilesDroppedEvent, paths));
            var cmd = FilesDroppedCommand;
            if (cmd?.CanExecute(paths) == true) cmd.Execute(paths);
        }

        /// <summary>
        /// For example, [".png", ".JPG"] becomes patterns "*.png" and "*.JPG" under one entry; in
        /// any other mode, or with no extensions, no type filter is passed, and picked files are
        /// still rechecked by IsAccepted.
        /// </summary>
        private IReadOnlyList<FilePickerFileType>? BuildFileTypeFilter()
        {
            if (AcceptedTypes != DropZoneAcceptedTypes.Extensions ||
                AcceptedExtensions is not { Count: > 0 } extensions)
            {
                return null;
            }
            var patterns = extensions.Select(ext => "*" + ext).ToList();
            return new[] { new FilePickerFileType("Accepted files") { Patterns = patterns } };
        }

        private void UpdateBorderState()
        {
            // The border is solid if either flag is set; only drag acceptance switches to the
            // accent brush.
            IsBorderSolid = IsHovered || IsDragAccepted;
            if (IsDragAccepted)
            {
                // Falls back to DodgerBlue when the accent resource is missing or is not a brush.
                ActiveStroke = this.TryFindResource("Blue700Brush", out var accent) && accent is IBrush accentBrush
                    ? accentBrush
                    : Brushes.DodgerBlue;
            }
            else
            {
                // A missing neutral resource leaves ActiveStroke null.
                ActiveStroke = this.TryFindResource("Neutral200-a20Brush", out var neutral) && neutral is IBrush neutralBrush
                    ? neutralBrush
                    : null;
            }
        }

        private void UpdateClearButtonVisibility()
        {
            if (this.FindControl<Button>("ClearPreviewButton") is { } btn)
            {
                // The button is visible only when both conditions hold; if no control with that
                // name is found, nothing changes.
                btn.IsVisible = IsHovered && PreviewSource != null;
            }
        }

        /// <summary>
        /// Runs repeatedly while a drag moves over the zone, re-evaluating the payload each time
        /// and reporting Copy or None to the drag source.
        /// </summary>
        private void OnDragOver(object? sender, DragEventArgs e)
        {
            if (e.DataTransfer.Contains(DataFormat.File) && HasAcceptableFiles(e.DataTransfer))
            {
                e.DragEffects = DragDropEffects.Copy;
                IsDragAccepted = true;
            }
            else
            {
                e.DragEffects = DragDropEffects.None;
                IsDragAccepted = false;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Resets acceptance so the border falls back to its hover or dashed state when the drag
        /// leaves without dropping.
        /// </summary>
        private void OnDragLeave(object? sender, DragEventArgs e) => IsDragAccepted = false;

        private void OnDrop(object? sender, DragEventArgs e)
        {
            // A drop without files is rejected with no effect and no event.
            var items = e.DataTransfer.TryGetFiles();
            if (items == null || items.Length == 0)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var paths = items
                .Select(item => GetLocalPath(item))
                .Where(p => p != null && IsAccepted(p!))
                .Cast<string>()
                .ToList();

            // If no dropped path passes IsAccepted, the drop is rejected and nothing is raised.
            if (paths.Count == 0)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            RaiseEvent(new FilesDroppedEventArgs(FilesDroppedEvent, paths));
            if (FilesDroppedCommand?.CanExecute(paths) == true)
            {
                FilesDroppedCommand.Execute(paths);
            }

            // Copy reports success to the drag source; clearing IsDragAccepted returns the border
            // to its hover or dashed state.
            e.DragEffects = DragDropEffects.Copy;
            IsDragAccepted = false;
            e.Handled = true;
        }

        private bool HasAcceptableFiles(IDataTransfer data)
        {
            var files = data.TryGetFiles();
            // Any stops at the first acceptable file, so one match among many rejected items is
            // enough to accept the drag.
            return files != null && files.Any(f => GetLocalPath(f) is { } p && IsAccepted(p));
        }

        private bool IsAccepted(string path)
        {
            // An enum value not listed here is rejected.
            return AcceptedTypes switch
            {
                DropZoneAcceptedTypes.All => true,
                DropZoneAcceptedTypes.Disks => IsDiskRoot(path),
                DropZoneAcceptedTypes.Extensions => HasMatchingExtension(path),
                _ => false,
            };
        }

        private static bool IsDiskRoot(string path)
        {
            // A root is an existing directory with no parent, such as "/" on Unix; a subfolder has
            // a parent and fails, and a file path fails because no directory exists there.
            var info = new DirectoryInfo(path);
            return info.Exists && info.Parent == null;
        }

        private bool HasMatchingExtension(string path)
        {
            var extensions = AcceptedExtensions;
            if (extensions == null || extensions.Count == 0) return false;
            // For example, "photo.PNG" gives ".PNG", which matches ".png" ignoring case; "README"
            // gives an empty extension and is rejected.
            var ext = Path.GetExtension(path);
            return !string.IsNullOrEmpty(ext) && extensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }

        private void OnClearPreviewClick(object? sender, RoutedEventArgs e)
        {
            // Mark handled first so the zone's PointerPressed handler doesn't also open the file picker.
            e.Handled = true;
            // SetCurrentValue changes the value without removing a binding on PreviewSource, and
            // the class handler then hides the clear button.
            SetCurrentValue(PreviewSourceProperty, null);
            RaiseEvent(new RoutedEventArgs(PreviewClearedEvent));
            if (PreviewClearedCommand?.CanExecute(null) == true)
            {
                PreviewClearedCommand.Execute(null);
            }
        }

        // Prefer the absolute local path; fall back to the item's name when the URI isn't absolute.
        private static string? GetLocalPath(IStorageItem item)
        {
            // A relative URI gives only the item name, not a full path, so IsDiskRoot and
            // extension checks see just that name.
            var local = item.Path;
            return local.IsAbsoluteUri ? local.LocalPath : item.Name;
        }
    }
}
