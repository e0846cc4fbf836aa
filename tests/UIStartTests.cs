using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using BusinessLogic.Features.Initialize;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using Microsoft.Extensions.DependencyInjection;
using UI;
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

    [Fact]
    public async Task LicensedStart_StorageAddedInTheSidebar_BringsItsClipsToTheClipViewer()
    {
        var folder = Directory.CreateTempSubdirectory("ui-storage-").FullName;
        Process.Start("ffmpeg", ["-loglevel", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=320x180:rate=25",
            "-pix_fmt", "yuv420p", Path.Combine(folder, "clip.mp4")])!.WaitForExit();

        // The program's view models register with the static WeakReferenceMessenger.Default; another App session of
        // this process may have left its registrations there.
        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Reset();
        using var session = HeadlessUnitTestSession.StartNew(typeof(UIStartTests));
        await session.Dispatch(async () =>
        {
            // The user's answer to the folder picker that adding a storage opens.
            dynamic locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
            locator.Bind<IStorageProviderFactory>().ToConstant(new PickedFolder(folder));
            var app = (App)Application.Current!;
            var services = app.Services!;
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

            await app.Host!.StopAsync();
            return true;
        }, CancellationToken.None);
    }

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
