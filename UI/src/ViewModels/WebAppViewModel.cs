/*
 * Drives a web page hosted in a native web view by sending JSON payloads through one JavaScript
 * entry point, each call tagged with a message name. The constructor creates the web view view
 * model and registers an initialization callback. That callback hands the page a .NET object
 * reference, runs OnInitialized, then replays any full update that was deferred because the JS
 * runtime did not exist yet. UpdateAsync sends sections, then groups built from the items, then
 * the items that point at those groups, inside one cancellable operation that the clear methods
 * cancel. AddOrUpdateItemAsync pushes a single item as a hand-built script on the UI thread, one
 * call at a time.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using UI.Common;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp.Dtos;
using UI.ViewModels.WebApp.Mappings;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels;

public class WebAppViewModel : ViewModelBase, IWebAppViewModel
{
    /// <summary>
    /// Every bridge call targets this function; the first argument is one of the message names
    /// below and the second, when present, is a JSON string.
    /// </summary>
    private const string BridgeHandleMessage = "window.bridge.handleMessage";
    private const string SetSections = "setSections";
    private const string UpdateSection = "updateSection";
    private const string SetGroups = "setGroups";
    private const string SetItems = "setItems";
    private const string AddItem = "addItem";
    private const string FilterItems = "filterItems";
    private const string ClearData = "clearData";

    private readonly NativeWebViewViewModelFactory _nativeWebViewViewModelFactory;
    private readonly ILogger<WebAppViewModel> _logger;
    /// <summary>
    /// Created in the initialization callback and released through the tracker in Dispose.
    /// </summary>
    private DotNetObjectReference<WebAppViewModel>? _dotNetObjectReference;
    /// <summary>
    /// Holds at most one deferred full update; a later UpdateAsync before initialization replaces
    /// it, and clearing or disposing drops it.
    /// </summary>
    private Func<Task>? _pendingUpdate;
    /// <summary>
    /// One operation serves the whole lifetime of this object; ClearCoreAsync cancels it so an
    /// in-flight UpdateAsync stops at its next cancellation check.
    /// </summary>
    private readonly ICancellableOperation _currentOperation;
    private bool _isDisposed;

    public NativeWebViewViewModel NativeWebViewViewModel { get; }
    public Func<Task>? OnInitialized { get; set; }

    public WebAppViewModel(
        NativeWebViewViewModelFactory nativeWebViewViewModelFactory,
        Func<ICancellableOperation> cancellableOperationFactory,
        ILogger<WebAppViewModel> logger,
        Type? browserType,
        string? filePath,
        string? windowsWebView2UserDataFolderPath)
    {
        _nativeWebViewViewModelFactory = nativeWebViewViewModelFactory;
        _logger = logger;
        _currentOperation = cancellableOperationFactory();
        NativeWebViewViewModel = _nativeWebViewViewModelFactory.Create(
            browserType,
            filePath,
            windowsWebView2UserDataFolderPath
        );

        NativeWebViewViewModel.SetOnInitialized(async () =>
        {
            // Without a runtime nothing is registered and any deferred update stays stored.
            if (NativeWebViewViewModel.JSRuntime == null) return;

            _dotNetObjectReference = NativeWebViewViewModel.DotNetObjectReferenceTracker.Create(this);
            // The object reference is registered before OnInitialized and the replay run, so those
            // steps run after the page has received it.
            await NativeWebViewViewModel.JSRuntime.InvokeVoidAsync("setWebAppViewModel", _dotNetObjectReference);

            if (OnInitialized != null) await OnInitialized();

            if (_pendingUpdate != null)
            {
                // The delegate is copied and the field cleared before awaiting, so a second
                // initialization callback cannot replay the same update again.
                Func<Task> pending = _pendingUpdate;
                _pendingUpdate = null;
                await pending();
            }
        });
    }

    public async Task InvokeBridgeMessageAsync(string message, string? payload = null)
    {
        if (NativeWebViewViewModel.JSRuntime == null) return;

        // With no payload the page receives only the message name.
        if (payload == null) await NativeWebViewViewModel.JSRuntime.InvokeVoidAsync(BridgeHandleMessage, message);
        else await NativeWebViewViewModel.JSRuntime.InvokeVoidAsync(BridgeHandleMessage, message, payload);
    }

    /// <summary>
    /// For a Flat section named "Docs" every item maps to "Docs"; for any other layout an item
    /// whose NormalizedItemPath is "a/b" maps to "Docs/a/b".
    /// </summary>
    private string GetGroupName(ItemViewModel itemViewModel, SectionDescriptor section)
    {
        if (section.Layout == SectionLayout.Flat)
        {
            return section.Name;
        }

        return $"{section.Name}/{itemViewModel.NormalizedItemPath}";
    }

    public async Task FilterWebAppItemViewModels(IEnumerable<WebAppItemIdentifier> webAppItemIdentifiers)
    {
        if (NativeWebViewViewModel.JSRuntime == null) return;

        // Identifiers are sent as a JSON array of their ToString forms.
        await NativeWebViewViewModel.JSRuntime.InvokeVoidAsync(BridgeHandleMessage, FilterItems, JsonSerializer.Serialize(webAppItemIdentifiers.Select(webAppItemIdentifier => webAppItemIdentifier.ToString())));
    }

    public Task ClearAsync() => ClearCoreAsync(ClearData);

    public Task ClearForLocationNavigationAsync() => ClearCoreAsync("clearDataForLocationNavigation");

    private async Task ClearCoreAsync(string message)
    {
        // Both steps run before the runtime check, so a clear issued before initialization still
        // discards a deferred update.
        _pendingUpdate = null;
        _currentOperation.Cancel();

        if (NativeWebViewViewModel.JSRuntime == null) return;

        await NativeWebViewViewModel.JSRuntime.InvokeVoidAsync(BridgeHandleMessage, message);
    }

    public async Task UpdateAsync(
        IReadOnlyList<SectionDescriptor> sections,
        List<ItemViewModel> itemViewModels,
        Func<ItemViewModel, SectionId> sectionSelector,
        Func<ItemViewModel, AdditionalDataDto> additionalDataFactory)
    {
        // Null inputs and calls after Dispose return silently without deferring anything.
        if (itemViewModels == null || sections == null || _isDisposed) return;

        if (NativeWebViewViewModel.JSRuntime == null)
        {
            // The lambda captures the same list instance, so changes made to it before replay show
            // up in the replayed update.
            _pendingUpdate = () => UpdateAsync(sections, itemViewModels, sectionSelector, additionalDataFactory);
            return;
        }

        _pendingUpdate = null;

        await _currentOperation.RunAsync(async cancellationToken =>
        {
            try
            {
                var sectionDtos = sections
                    .Select(section => section.ToSectionDto())
                    .ToList();
                // Sections go first, then groups, then items, so the page has group ids before any
                // item references them; the token is checked after each send.
                await NativeWebViewViewModel.JSRuntime.InvokeVoidAsync(BridgeHandleMessage, SetSections, JsonSerializer.Serialize(sectionDtos));
                cancellationToken.ThrowIfCancellationRequested();

                var sectionsById = sections.ToDictionary(section => section.Id);
                // Items whose section is not in the sections list are dropped, as are items with
                // an empty group name. Items that share a name and section collapse into one
                // group. For example, two items in Flat section "Docs" give one key ("Docs", id)
                // and one group DTO.
                var groupDtoMap = itemViewModels
                    .Select(itemViewModel => new
                    {
                        SectionId = sectionSelector(itemViewModel),
                        ItemViewModel = itemViewModel
                    })
                    .Where(itemViewModelWithSection => sectionsById.ContainsKey(itemViewModelWithSection.SectionId))
                    .Select(itemViewModelWithSection =>
                    {
                        var section = sectionsById[itemViewModelWithSection.SectionId];

                        return new
                        {
                            Key = new GroupingKey(GetGroupName(itemViewModelWithSection.ItemViewModel, section), itemViewModelWithSection.SectionId),
                            itemViewModelWithSection.ItemViewModel
                        };
                    })
                    .Where(itemViewModelWithKey => !string.IsNullOrEmpty(itemViewModelWithKey.Key.Name))
                    .GroupBy(itemViewModelWithKey => itemViewModelWithKey.Key)
                    .Select(grouping =>
                    {
                        var webAppGroupViewModel = new WebAppGroupViewModel(grouping.Key.Name, grouping.Key.SectionId);
                        var groupDto = webAppGroupViewModel.ToGroupDto(grouping.Key.SectionId);
                        return new
                        {
                            grouping.Key,
                            GroupDto = groupDto
                        };
                    })
                    .ToDictionary(groupPair => groupPair.Key, groupPair => groupPair.GroupDto);

                cancellationToken.ThrowIfCancellationRequested();

                await NativeWebViewViewModel.JSRuntime.InvokeVoidAsync(BridgeHandleMessage, SetGroups, JsonSerializer.Serialize(groupDtoMap.Values.ToList()));
                cancellationToken.ThrowIfCancellationRequested();

                // The group name is recomputed per item and looked up with a fresh key; the item
                // gets one group id on a match and an empty list otherwise.
                var itemDtos = itemViewModels
                    .Where(itemViewModel => sectionsById.ContainsKey(sectionSelector(itemViewModel)))
                    .Select(itemViewModel =>
                    {
                        var sectionId = sectionSelector(itemViewModel);
                        var section = sectionsById[sectionId];
                        var groupName = GetGroupName(itemViewModel, section);
                        var groupIds = groupDtoMap.TryGetValue(new GroupingKey(groupName, sectionId), out var groupDto)
                            ? new List<string> { groupDto.Id }
                            : new List<string>();

                        return itemViewModel.ToItemDto(sectionId, groupIds, additionalDataFactory(itemViewModel));
                    })
                    .ToList();
                cancellationToken.ThrowIfCancellationRequested();

                await NativeWebViewViewModel.JSRuntime.InvokeVoidAsync(BridgeHandleMessage, SetItems, JsonSerializer.Serialize(itemDtos));
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (Exception e) when (e is OperationCanceledException)
            {
                // Suppress exception since it's a handled effect of _currentOperation.RunAsync (instantiated and cancel called above)
            }
            catch (Exception e)
            {
                // Other failures are logged and not rethrown, so the awaiting caller sees normal
                // completion.
                _logger.LogError(e, "Exception occurred in UpdateAsync");
            }
        });
    }

    /// <summary>
    /// Sends one section on its own, outside the cancellable operation, and leaves groups and items
    /// untouched.
    /// </summary>
    public async Task UpdateSectionAsync(SectionDescriptor section)
    {
        if (NativeWebViewViewModel.JSRuntime == null) return;

        var sectionDto = section.ToSectionDto();
        await NativeWebViewViewModel.JSRuntime.InvokeVoidAsync(BridgeHandleMessage, UpdateSection, JsonSerializer.Serialize(sectionDto));
    }

    /// <summary>
    /// Record value equality lets GroupBy and the dictionary lookup in UpdateAsync match keys built
    /// separately from the same name and section id.
    /// </summary>
    private record GroupingKey(string Name, SectionId SectionId);

    /// <summary>
    /// Limits AddOrUpdateItemAsync to one call in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _addOrUpdateItemSemaphore = new(1, 1);
    public async Task AddOrUpdateItemAsync(ItemViewModel itemViewModel, SectionDescriptor section, Func<ItemViewModel, AdditionalDataDto> additionalDataFactory, CancellationToken cancellationToken = default)
    {
        // This path checks NativeWebView rather than JSRuntime because it runs the script directly
        // on the web view.
        if (NativeWebViewViewModel.NativeWebView == null) return;

        // A cancellation while waiting throws before the try, so Release is not called for a slot
        // that was never taken.
        await _addOrUpdateItemSemaphore.WaitAsync(cancellationToken);

        try
        {
            var groupingKey = new GroupingKey(GetGroupName(itemViewModel, section), section.Id);
            var webAppGroupViewModel = new WebAppGroupViewModel(groupingKey.Name, groupingKey.SectionId);
            // The group DTO is only used for its id here; it is not sent to the page on this path.
            var groupDto = webAppGroupViewModel.ToGroupDto(section.Id);
            var itemDto = itemViewModel.ToItemDto(section.Id, new List<string> { groupDto.Id }, additionalDataFactory(itemViewModel));

            // Serializing the message name yields a quoted JavaScript string literal to splice
            // into the script.
            string messageJson = await SerializeJsonAsync(AddItem, cancellationToken);

            // The item is serialized to JSON text and that text is serialized again into a quoted
            // string literal, so the page receives a JSON string, the same shape the
            // InvokeVoidAsync paths send.
            string itemJson = await SerializeJsonAsync(await SerializeJsonAsync(itemDto, cancellationToken), cancellationToken);

            string script = $"{BridgeHandleMessage}({messageJson}, {itemJson});";
            // The script runs on the UI thread at background priority.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                return NativeWebViewViewModel.NativeWebView.InvokeScript(script);
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller; the finally block still releases the
            // semaphore.
            throw;
        }
        finally
        {
            _addOrUpdateItemSemaphore.Release();
        }
    }

    /// <summary>
    /// Writes UTF-8 JSON into a memory stream, then decodes the bytes back to a string.
    /// </summary>
    private static async Task<string> SerializeJsonAsync<T>(T value, CancellationToken cancellationToken)
    {
        using var stream = new MemoryStream();
        await JsonSerializer.SerializeAsync(stream, value, cancellationToken: cancellationToken);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public void Dispose()
    {
        // Any exception during teardown is swallowed by the empty catch. Because _isDisposed is
        // set first, a teardown that fails partway is not retried by a later call.
        try
        {
            if (_isDisposed) return;
            _isDisposed = true;
            _pendingUpdate = null;
            // Disposing the operation and semaphore here means later UpdateAsync calls return
            // early on the flag, while AddOrUpdateItemAsync has no such guard.
            _currentOperation.Dispose();
            _addOrUpdateItemSemaphore.Dispose();
            if (_dotNetObjectReference != null)
            {
                // The page's reference is released through the same tracker that created it before
                // the web view itself is disposed.
                NativeWebViewViewModel.DotNetObjectReferenceTracker.Dispose(_dotNetObjectReference);
                _dotNetObjectReference = null;
            }
            NativeWebViewViewModel.Dispose();
        }
        catch { }
    }
}
