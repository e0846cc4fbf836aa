/*
 * Makes a collapsible card list whose header toggles expansion and which accepts drops onto its
 * cards. The add button only ever expands the list. During a drag, the pointer's source is walked
 * up to the nearest Border tagged "dropItem". The drag is accepted only if the drag data carries
 * the current native drag token and the shared drag service holds dragged view models. That card
 * gets the "dragover" class, and the class moves or clears as the pointer moves or leaves. On
 * drop, the distinct ids of the dragged items go out first through the bubbling ItemsDropped event
 * and then through ItemsDroppedCommand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using UI.Behaviors.NativeDrag;
using UI.ViewModels;
using UI.ViewModels.Interfaces;

namespace UI.Controls;

/// <summary>
/// A source-agnostic collapsible list of item cards with a persistent toggle/add header.
/// </summary>
public partial class CollapsibleDropList : UserControl
{
    /// <summary>
    /// The single card border that currently carries the "dragover" class, or null when none does;
    /// it is written only through SetDragOverItem.
    /// </summary>
    private Border? _dragOverItem;

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<CollapsibleDropList, string?>(nameof(Title));

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly StyledProperty<string?> TitleIconPathProperty =
        AvaloniaProperty.Register<CollapsibleDropList, string?>(nameof(TitleIconPath));

    public string? TitleIconPath
    {
        get => GetValue(TitleIconPathProperty);
        set => SetValue(TitleIconPathProperty, value);
    }

    /// <summary>
    /// Defaults to true, so the list starts expanded until the header is clicked.
    /// </summary>
    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<CollapsibleDropList, bool>(nameof(IsExpanded), defaultValue: true);

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public static readonly StyledProperty<Control?> ListContentProperty =
        AvaloniaProperty.Register<CollapsibleDropList, Control?>(nameof(ListContent));

    public Control? ListContent
    {
        get => GetValue(ListContentProperty);
        set => SetValue(ListContentProperty, value);
    }

    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<CollapsibleDropList, IEnumerable?>(nameof(ItemsSource));

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public static readonly StyledProperty<IDataTemplate?> ItemTemplateProperty =
        AvaloniaProperty.Register<CollapsibleDropList, IDataTemplate?>(nameof(ItemTemplate));

    public IDataTemplate? ItemTemplate
    {
        get => GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public static readonly StyledProperty<ICommand?> ItemsDroppedCommandProperty =
        AvaloniaProperty.Register<CollapsibleDropList, ICommand?>(nameof(ItemsDroppedCommand));

    public ICommand? ItemsDroppedCommand
    {
        get => GetValue(ItemsDroppedCommandProperty);
        set => SetValue(ItemsDroppedCommandProperty, value);
    }

    public static readonly StyledProperty<ICommand?> AddItemCommandProperty =
        AvaloniaProperty.Register<CollapsibleDropList, ICommand?>(nameof(AddItemCommand));

    public ICommand? AddItemCommand
    {
        get => GetValue(AddItemCommandProperty);
        set => SetValue(AddItemCommandProperty, value);
    }

    /// <summary>
    /// Bubbling lets ancestors of any list instance observe drops without subscribing to each list.
    /// </summary>
    public static readonly RoutedEvent<CollapsibleListItemsDroppedEventArgs> ItemsDroppedEvent =
        RoutedEvent.Register<CollapsibleDropList, CollapsibleListItemsDroppedEventArgs>(
            nameof(ItemsDropped), RoutingStrategies.Bubble);

    public event EventHandler<CollapsibleListItemsDroppedEventArgs>? ItemsDropped
    {
        add => AddHandler(ItemsDroppedEvent, value);
        remove => RemoveHandler(ItemsDroppedEvent, value);
    }

    public CollapsibleDropList()
    {
        InitializeComponent();
        // Drop handling is enabled on the whole control, so drags over any descendant card bubble
        // up to these three handlers.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private void OnTitleClick(object? sender, RoutedEventArgs e)
    {
        // SetCurrentValue changes the value without replacing a binding on IsExpanded.
        SetCurrentValue(IsExpandedProperty, !IsExpanded);
    }

    private void OnAddItemClick(object? sender, RoutedEventArgs e)
    {
        SetCurrentValue(IsExpandedProperty, true);
    }

    /// <summary>
    /// Resolved from the App's service provider on every access; it is null when the current
    /// application is not App or has no Services.
    /// </summary>
    private static IWebAppDragService? DragService =>
        Avalonia.Application.Current is App { Services: { } services }
            ? services.GetService<IWebAppDragService>()
            : null;

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        var item = FindDropItemBorder(e.Source);
        var canDrop = item is not null && IsClipViewerDrag(e);
        // Rejected drags still mark the event handled, so ancestor handlers do not see it.
        e.DragEffects = canDrop ? DragDropEffects.Move : DragDropEffects.None;
        SetDragOverItem(canDrop ? item : null);
        e.Handled = true;
    }

    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        SetDragOverItem(null);
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var item = FindDropItemBorder(e.Source);
        // The highlight is cleared and the effect reset before any check, so each early return
        // reports no move.
        SetDragOverItem(null);
        e.Handled = true;
        e.DragEffects = DragDropEffects.None;

        if (item is null)
        {
            return;
        }

        var droppedItemIds = ResolveDroppedClipViewerItemIds(e);
        if (droppedItemIds.Count == 0)
        {
            return;
        }

        // The drop target is the card's DataContext, that is, whatever object is bound to the card
        // under the pointer.
        var drop = new CollapsibleListDrop(item.DataContext, droppedItemIds);
        e.DragEffects = DragDropEffects.Move;
        // The event is raised before the command runs, so both see the same drop.
        RaiseEvent(new CollapsibleListItemsDroppedEventArgs(ItemsDroppedEvent, drop.Target, droppedItemIds));

        if (ItemsDroppedCommand is { } command && command.CanExecute(drop))
        {
            command.Execute(drop);
        }
    }

    private void SetDragOverItem(Border? border)
    {
        // DragOver fires repeatedly over the same card; this return skips removing and re-adding
        // the class each time.
        if (ReferenceEquals(_dragOverItem, border))
        {
            return;
        }

        _dragOverItem?.Classes.Remove("dragover");
        _dragOverItem = border;
        _dragOverItem?.Classes.Add("dragover");
    }

    private static Border? FindDropItemBorder(object? source)
    {
        if (source is not Visual visual)
        {
            return null;
        }

        // The search starts at the source itself, and the nearest tagged Border wins, so a click
        // on content nested inside a card resolves to that card.
        return visual.GetSelfAndVisualAncestors()
            .OfType<Border>()
            .FirstOrDefault(border => border.Classes.Contains("dropItem"));
    }

    private static bool IsClipViewerDrag(DragEventArgs e)
    {
        // The drag data must carry the token of the drag in progress; drags without it fail here.
        if (!WebAppNativeDrag.IsCurrentDrag(e.DataTransfer.TryGetValue(WebAppNativeDrag.TokenFormat)))
        {
            return false;
        }

        var drag = DragService;
        // The lifted comparison gives false when the service or its list is null, as well as when
        // the count is zero.
        return drag?.DraggedItemViewModels?.Count > 0;
    }

    private static IReadOnlyList<Domain.Models.ItemId> ResolveDroppedClipViewerItemIds(DragEventArgs e)
    {
        if (!IsClipViewerDrag(e))
        {
            return Array.Empty<Domain.Models.ItemId>();
        }

        // IsClipViewerDrag has just confirmed that both are non-null. Duplicates collapse, so ids
        // A, A, B give [A, B].
        return DragService!.DraggedItemViewModels!.Select(item => item.Id).Distinct().ToList();
    }
}
