using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using BusinessLogic.Features.Initialize;
using BusinessLogic.Features.Storages;
using CommunityToolkit.Mvvm.Messaging;
using BusinessLogic.Jobs;
using Domain.Models;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using Microsoft.Extensions.DependencyInjection;
using UI;
using UI.Messages.Items;
using UI.Messages.WebApp;
using UI.ViewModels;
using UI.ViewModels.Interfaces;
using UI.Views;
using Xunit;

namespace Tests;

/// <summary>
/// The clip viewer page's contract from the C# side, in the program as App builds it: the scripts the web view is
/// given for a store change, and the page's messages reaching their handlers through the program's registrations.
/// The web view is NativeWebView's headless adapter (internal to Avalonia.Controls.WebView, switched on and
/// given its script engine by reflection); the test plays the page.
/// </summary>
[Collection(UIStartCollection.Name)]
public class WebAppContractTests
{
    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 1200 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// Plays the page: records each script, and answers a script "page:{json}" with the page posting that JSON
    /// through invokeCSharpAction. The headless adapter's environment type is internal, hence the reflection.
    /// </summary>
    static void PlayPage(WebViewEnvironmentRequestedEventArgs environment, ConcurrentQueue<string> scripts)
    {
        var result = environment.GetType().GetNestedType("ScriptResult")!;
        var post = Enum.Parse(environment.GetType().GetNestedType("ScriptResultCommand")!, "InvokeCSharpAction");
        Func<string, object> engine = script =>
        {
            scripts.Enqueue(script);
            return Activator.CreateInstance(result, post, script.StartsWith("page:") ? script[5..] : null)!;
        };
        environment.GetType().GetProperty("ScriptEngine")!.SetValue(environment,
            typeof(WebAppContractTests).GetMethod(nameof(Engine), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(result).Invoke(null, [engine]));
    }

    static Func<string, Task<T?>> Engine<T>(Func<string, object> engine) => script => Task.FromResult((T?)engine(script));

    [Fact]
    public async Task ClipViewer_StoreChangeIsSentToThePage_PageMessagesReachTheirHandlers()
    {
        var folder = BusinessLogicHost.MakeClips("web-app", "olive");
        typeof(NativeWebView).Assembly.GetType("Avalonia.Controls.WebViewAdapter")!.GetProperty("UseHeadless")!.SetValue(null, true);
        // The program registers its view models with the static WeakReferenceMessenger.Default; another App session
        // of this process (UIStartTests) leaves its registrations there.
        WeakReferenceMessenger.Default.Reset();
        using var session = HeadlessUnitTestSession.StartNew(typeof(UIStartTests));
        await session.Dispatch(async () =>
        {
            var services = ((App)Application.Current!).Services!;
            var main = services.GetRequiredService<MainWindowViewModel>();
            var clipViewer = services.GetRequiredService<ClipViewerWebApp>();
            var scripts = new ConcurrentQueue<string>();
            var view = new NativeWebViewView { DataContext = clipViewer.NativeWebViewViewModel };
            view.FindControl<NativeWebView>("NativeWebViewControl")!.EnvironmentRequested += (_, e) => PlayPage(e, scripts);
            new Window { Content = view }.Show();

            // Loading the page gives it the bridge script, its view model reference and the texts.
            await Until(() => clipViewer.NativeWebViewViewModel.IsNativeWebViewReady);
            Assert.Contains(scripts, s => s.Contains("window.DotNet = {"));
            Assert.Contains(scripts, s => s.Contains("window['setWebAppViewModel']") && s.Contains("{\"__dotNetObject\":"));
            Assert.Contains(scripts, s => s.Contains("['bridge']['handleMessage']") && s.Contains("[\"setLocalizedTexts\",\"{\\u0022NoResultsText\\u0022"));

            // What MainWindowViewModel runs once the licence lets it through, with a storage of one clip.
            await services.GetRequiredService<ICommandHandler<InitializeCommand>>().Handle(new InitializeCommand(), CancellationToken.None);
            var storage = await services.GetRequiredService<ICommandHandler<AddOrUpdateStorageCommand, StorageModel>>()
                .Handle(new AddOrUpdateStorageCommand(folder), CancellationToken.None);
            await main.SidebarViewModel.InitializeAsync();
            Assert.Contains(main.SidebarViewModel.StorageListViewModel.Storages!, s => s.Id == storage.Id);
            var store = services.GetRequiredService<IClipViewerStore>();
            await Until(() => store.ItemViewModels.Any(item => item.Name.StartsWith("olive")));
            await Until(() => scripts.Any(s => s.Contains("handleMessage") && s.Contains("olive")));
            var messages = scripts.Where(s => s.Contains("handleMessage")).ToArray();
            var itemScript = messages.Last(s => s.Contains("olive"));
            Assert.Contains("\"setSections\"", string.Concat(messages));
            Assert.True(itemScript.Contains("[\"setItems\",") || itemScript.Contains("(\"addItem\", "), itemScript);

            // The item as the page reads it: the ids it sends back, [sectionId, itemId].
            var json = itemScript.Contains("addItem")
                ? JsonSerializer.Deserialize<string>(itemScript[(itemScript.IndexOf(", \"") + 2)..itemScript.LastIndexOf(')')])!
                : JsonSerializer.Deserialize<string[]>(itemScript[(itemScript.IndexOf("const args = ") + 13)..itemScript.IndexOf(";\n", itemScript.IndexOf("const args = "))])![1];
            var dto = JsonDocument.Parse(json).RootElement;
            var item = dto.ValueKind == JsonValueKind.Array ? dto.EnumerateArray().First(i => i.GetProperty("filename").GetString()!.StartsWith("olive")) : dto;
            Assert.Equal("video", item.GetProperty("type").GetString());
            string[][] entry = [[item.GetProperty("sectionIds")[0].GetString()!, item.GetProperty("id").GetString()!]];

            var received = new ConcurrentQueue<object>();
            var messenger = services.GetRequiredService<IMessenger>();
            var recipient = new object();
            messenger.Register<object, SelectedItemViewModelsChangedMessage>(recipient, (_, m) => received.Enqueue(m));
            messenger.Register<object, ShowWebAppContextMenuMessage>(recipient, (_, m) => received.Enqueue(m));
            messenger.Register<object, HideWebAppContextMenuMessage>(recipient, (_, m) => received.Enqueue(m));
            messenger.Register<object, StartWebAppDragMessage>(recipient, (_, m) => received.Enqueue(m));
            var webView = clipViewer.NativeWebViewViewModel.NativeWebView!;
            Task Post(string message, object payload) => webView.InvokeScript("page:" + JsonSerializer.Serialize(new { message, payload }));

            // The store may still be reloading after the clip's notifications, and an id it lacks for a moment maps to no
            // item, so each message is posted again until its handler has passed the item on.
            async Task PostUntil(string message, object payload, Func<bool> handled)
            {
                for (var i = 0; i < 300 && !handled(); i++) { await Post(message, payload); await Task.Delay(200); }
                Assert.True(handled());
            }
            bool Selected(SelectedItemViewModelsChangedMessage m) => m.Value?.SingleOrDefault()?.Name == "olive";
            await PostUntil("selectItems", entry, () => received.OfType<SelectedItemViewModelsChangedMessage>().Any(m => Selected(m) && !m.PreserveInspector));
            await PostUntil("revealLocationItem", entry, () => received.OfType<SelectedItemViewModelsChangedMessage>().Any(m => Selected(m) && m.PreserveInspector));
            await PostUntil("showContextMenu", new { selectedItems = entry, scrubFrameIndex = 2, position = new { x = 30, y = 40 } },
                () => received.OfType<ShowWebAppContextMenuMessage>().Any(m => m.ItemViewModels.Any()));
            var menu = received.OfType<ShowWebAppContextMenuMessage>().First(m => m.ItemViewModels.Any());
            Assert.Equal((30, 40, 2, "olive"), (menu.X, menu.Y, menu.ScrubFrameIndex.Reduce(-1), Assert.Single(menu.ItemViewModels).Name));
            await Post("hideContextMenu", null!);
            await Until(() => received.OfType<HideWebAppContextMenuMessage>().Any());
            // The clip viewer's view starts the drag with Windows' DoDragDrop (WebAppNativeDrag), which throws here.
            var window = ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!;
            messenger.Unregister<StartWebAppDragMessage>(window.GetLogicalDescendants().OfType<ClipViewerView>().Single());
            await PostUntil("startDrag", entry, () => received.OfType<StartWebAppDragMessage>().Any(m => m.ItemViewModels.Any()));
            Assert.Equal("olive", Assert.Single(received.OfType<StartWebAppDragMessage>().First(m => m.ItemViewModels.Any()).ItemViewModels).Name);
            messenger.UnregisterAll(recipient);
            // Visible items rank the item's jobs first.
            var metadataJobs = services.GetRequiredService<IJobSelector<MetadataJob>>();
            var filter = metadataJobs.GetType().GetField("_filter", BindingFlags.NonPublic | BindingFlags.Instance)!;
            filter.SetValue(metadataJobs, null);
            await Post("visibleItemsChanged", new[] { entry[0][1] });
            await Until(() => filter.GetValue(metadataJobs) is not null);

            await ((App)Application.Current!).Host!.StopAsync();
            WeakReferenceMessenger.Default.Reset();
            return true;
        }, CancellationToken.None);
    }
}
