using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using BusinessLogic.Features.Initialize;
using CommunityToolkit.Mvvm.Messaging;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using Microsoft.Extensions.DependencyInjection;
using UI;
using UI.Messages.Items;
using UI.ViewModels;
using UI.ViewModels.Interfaces;
using UI.Views;
using Xunit;

namespace Tests;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UIStartCollection
{
    public const string Name = "UIStart";
}

/// <summary>
/// The program as App starts it (its host and registrations, the main window and its view model), under
/// Avalonia.Headless, beginning behind the licence gate with the licensed initialisation.
/// </summary>
[Collection(UIStartCollection.Name)]
public class UIStartTests
{
    /// <summary>
    /// The program's own app builder, headless, with the desktop lifetime App starts under (given the way
    /// SetupWithLifetime gives it, as the headless session sets the application up itself).
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = App.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }

    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 1200 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>App's own start in a headless session: the body runs on its UI thread, then the host stops.</summary>
    static async Task RunApp(Func<App, IServiceProvider, Task> body)
    {
        // The program's view models register with the static WeakReferenceMessenger.Default; another App session of
        // this process may have left its registrations there.
        WeakReferenceMessenger.Default.Reset();
        using var session = HeadlessUnitTestSession.StartNew(typeof(UIStartTests));
        await session.Dispatch(async () =>
        {
            var app = (App)Application.Current!;
            await body(app, app.Services!);
            await app.Host!.StopAsync();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task LicensedStart_StorageAddedInTheSidebar_BringsItsClipsToTheClipViewer()
    {
        var folder = Directory.CreateTempSubdirectory("ui-storage-").FullName;
        Process.Start("ffmpeg", ["-loglevel", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=320x180:rate=25",
            "-pix_fmt", "yuv420p", Path.Combine(folder, "clip.mp4")])!.WaitForExit();

        await RunApp(async (app, services) =>
        {
            // The user's answer to the folder picker that adding a storage opens.
            dynamic locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
            locator.Bind<IStorageProviderFactory>().ToConstant(new PickedFolder(folder));
            var main = services.GetRequiredService<MainWindowViewModel>();
            var window = Assert.IsType<MainWindowView>(((IClassicDesktopStyleApplicationLifetime)app.ApplicationLifetime).MainWindow);
            Assert.Same(main, window.DataContext);

            // What MainWindowViewModel runs once the licence lets it through.
            await services.GetRequiredService<ICommandHandler<InitializeCommand>>().Handle(new InitializeCommand(), CancellationToken.None);
            await main.SidebarViewModel.InitializeAsync();
            await services.GetRequiredService<ICommandHandler<AddJobsNotRequiringStorageCommand>>()
                .Handle(new AddJobsNotRequiringStorageCommand(), CancellationToken.None);
            await main.FooterViewModel.InitializeAsync();
            Assert.True(main.SidebarViewModel.IsInitialized);
            Assert.True(main.FooterViewModel.JobManagerViewModel.IsVisible);

            var storages = main.SidebarViewModel.StorageListViewModel;
            await storages.AddOrUpdateStorageCommand.ExecuteAsync(null);
            await Until(() => storages.SelectedStorage is not null && main.SidebarViewModel.SelectedListItem == storages.SelectedStorage);
            Assert.Contains(storages.SelectedStorage, storages.Storages!);

            var store = services.GetRequiredService<IClipViewerStore>();
            await Until(() => store.ItemViewModels.Any(item => item.StorageId == storages.SelectedStorage!.Id && item.Name.StartsWith("clip")));

            // Selecting the clip, as the page's selectItems handler passes it on, shows its technical metadata in the inspector
            // of the main window, laid out (so that its templates hold their content) but not rendered, as the program's static
            // brushes belong to the session that made them.
            window.Measure(Size.Infinity);
            window.Arrange(new Rect(window.DesiredSize));
            await Until(() => store.ItemViewModels.Any(item => item.Name.StartsWith("clip") && item.Resolution is not null));
            services.GetRequiredService<IMessenger>().Send(new SelectedItemViewModelsChangedMessage([store.ItemViewModels.First(item => item.Name.StartsWith("clip"))]));
            var inspector = window.GetLogicalDescendants().OfType<InspectorView>().Single();
            string?[] Row(string label) => inspector.GetLogicalDescendants().OfType<Grid>()
                .Select(row => row.Children.OfType<TextBlock>().Select(text => text.Text).ToArray()).FirstOrDefault(texts => texts[0] == label) ?? [];
            await Until(() => Row(Localization.Localized.ItemPropertyResolutionTitle).Contains("320x180"));
            Assert.Equal([Localization.Localized.ItemPropertyFPSTitle, "25"], Row(Localization.Localized.ItemPropertyFPSTitle));
        });
    }

    /// <summary>Menu → Settings: the General page's boxes and button reach their view model and the stored settings.</summary>
    [Fact]
    public Task MenuSettings_GeneralPage_StoresThumbnailSizeAndResetsAlerts() => RunApp(async (_, services) =>
    {
        var settings = services.GetRequiredService<Settings.ISettings>();
        var dialogs = services.GetRequiredService<IDialogProvider>();
        var menu = services.GetRequiredService<NativeMenuViewModel>();
        // The size box of the General page, once the settings window holds the page.
        async Task<TextBox> OpenGeneralPage()
        {
            menu.SettingsCommand.Execute(null);
            var window = dialogs.GetWindow<SettingsViewModel>()!;
            await Until(() => window.GetLogicalDescendants().OfType<GeneralSettingsView>().Any(page => page.GetLogicalDescendants().OfType<TextBox>().Count() == 2));
            return window.GetLogicalDescendants().OfType<GeneralSettingsView>().Single().GetLogicalDescendants().OfType<TextBox>().Last();
        }
        void Type(TextBox box, string text)
        {
            box.Focus();
            box.SelectAll();
            TopLevel.GetTopLevel(box)!.KeyTextInput(text);
        }

        var size = await OpenGeneralPage();
        var page = size.FindLogicalAncestorOfType<GeneralSettingsView>()!;
        Assert.Equal(["0", "512"], page.GetLogicalDescendants().OfType<TextBox>().Select(box => box.PlaceholderText));
        Type(size, "1024");
        Assert.Equal(1024, settings.GeneralSettingsThumbnailSize);
        Type(size, "100");
        Assert.Equal(1024, settings.GeneralSettingsThumbnailSize);
        settings.SetSuppressRemoveStorageConfirmation(true);
        var reset = page.GetLogicalDescendants().OfType<Button>().Single();
        reset.Command!.Execute(reset.CommandParameter);
        Assert.False(settings.SuppressRemoveStorageConfirmation);

        dialogs.GetWindow<SettingsViewModel>()!.Close();
        var reopened = await OpenGeneralPage();
        Assert.Equal("1024", reopened.Text);
        reopened.Clear();
        Assert.Equal(512, settings.GeneralSettingsThumbnailSize);
    });

    /// <summary>Menu → About: the window shows the application's name and version, and Acknowledgements is bound.</summary>
    [Fact]
    public Task MenuAbout_ShowsNameAndVersion() => RunApp((_, services) =>
    {
        var dialogs = services.GetRequiredService<IDialogProvider>();
        services.GetRequiredService<NativeMenuViewModel>().AboutCommand.Execute(null);
        var about = dialogs.GetViewModelForExistingWindow<AboutViewModel>()!;
        var view = dialogs.GetWindow<AboutViewModel>()!.GetLogicalDescendants().OfType<AboutView>().Single();
        var texts = view.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).ToArray();
        Assert.Equal(["Canopy", about.ApplicationVersion], texts[..2]);
        Assert.StartsWith("Version ", about.ApplicationVersion);
        Assert.Same(about.AcknowledgementsCommand, view.GetLogicalDescendants().OfType<Button>().Last().Command);
        return Task.CompletedTask;
    });

    /// <summary>Answers the folder picker with one folder; nothing else of the storage provider is used.</summary>
    sealed class PickedFolder(string path) : IStorageProviderFactory
    {
        public IStorageProvider CreateProvider(TopLevel topLevel) => Answer.Create<IStorageProvider>(path);

        public class Answer : DispatchProxy
        {
            string _path = "";

            public static T Create<T>(string path) where T : class
            {
                var proxy = Create<T, Answer>();
                ((Answer)(object)proxy)._path = path;
                return proxy;
            }

            protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
            {
                "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Create<IStorageFolder>(_path)]),
                "get_Path" => new Uri(_path),
                "get_Name" => System.IO.Path.GetFileName(_path),
                "Dispose" => null,
                _ => throw new NotSupportedException(method.Name),
            };
        }
    }
}
