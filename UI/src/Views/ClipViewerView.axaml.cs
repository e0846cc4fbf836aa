/*
 * Hosts the clip viewer's web view and handles three web-app messages from the default weak
 * messenger: show the context menu, hide it, and start a native file drag. Each handler posts its
 * work to the UI thread, so it runs there whatever thread sent the message. Showing the menu
 * refreshes the menu view model from the message's items and opens the menu at the given point on
 * the root grid that OnLoaded captured. Closing it reads the close reason, resets it and passes it
 * to the web app. A drag carries the paths of online items and can end in an alert about offline
 * ones.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using Settings;
using UI.Behaviors.NativeDrag;
using UI.Messages;
using UI.Messages.Items;
using UI.Messages.WebApp;
using UI.ViewModels;
using UI.ViewModels.Interfaces;
using CommunityToolkit.Mvvm.Messaging;

namespace UI.Views
{
    public partial class ClipViewerView : UserControl, IRecipient<ShowWebAppContextMenuMessage>, IRecipient<HideWebAppContextMenuMessage>, IRecipient<StartWebAppDragMessage>
    {
        /// <summary>
        /// Stays null until OnLoaded runs, so menu messages that arrive earlier do nothing.
        /// </summary>
        private Grid? _grid;

        public ClipViewerView()
        {
            InitializeComponent();
            // Weak registration does not keep the view alive, and each message type is routed to
            // its matching Receive overload.
            WeakReferenceMessenger.Default.Register<ShowWebAppContextMenuMessage>(this);
            WeakReferenceMessenger.Default.Register<HideWebAppContextMenuMessage>(this);
            WeakReferenceMessenger.Default.Register<StartWebAppDragMessage>(this);
            Behaviors.NativeWebViewRelayoutFix.Attach(this.FindControl<Control>("WebView"));
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // Grab the outer Grid now that the template is built
            _grid = this.FindControl<Grid>("Root");
        }
        
        public void Receive(ShowWebAppContextMenuMessage message)
        {
            Dispatcher.UIThread.Post(() =>
            {
                ShowContextMenu(message);
            });
        }

        public void Receive(HideWebAppContextMenuMessage message)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _grid?.ContextMenu?.Close();
            });
        }

        public void Receive(StartWebAppDragMessage message)
        {
            Dispatcher.UIThread.Post(() =>
            {
                StartNativeDrag(message);
            });
        }

        private void StartNativeDrag(StartWebAppDragMessage message)
        {
            if (DataContext is not ClipViewerViewModel clipViewerViewModel)
            {
                return;
            }

            var nativeWebView = clipViewerViewModel.ClipViewerWebApp.NativeWebViewViewModel.NativeWebView;

            if (nativeWebView is null)
            {
                return;
            }

            // An item adds a path only when it is online and has a non-null PlatformPath; empty
            // strings and duplicates are dropped. For example, two online items with the same path
            // plus one offline item give one path.
            var paths = message.ItemViewModels
                .Where(itemViewModel => itemViewModel.IsOnline && itemViewModel.PlatformPath != null)
                .Select(itemViewModel => itemViewModel.PlatformPath!.ToString())
                .Where(path => !string.IsNullOrEmpty(path))
                .Distinct()
                .ToList();

            // This tests the item count, not the path count, so a message whose items are all
            // offline still starts a drag with an empty path list.
            if (message.ItemViewModels.Count == 0)
            {
                return;
            }

            // Counts the items left out above for being offline or having no path; an item whose
            // path is an empty string is not counted.
            var offlineCount = message.ItemViewModels.Count(item =>
                !item.IsOnline || item.PlatformPath == null);

            // When the drag ends, the callback clears the app's drag service state. It queues the
            // offline alert only when the drop happened outside and at least one item was left
            // out.
            WebAppNativeDrag.Start(nativeWebView, paths, releasedOutside =>
            {
                if (App.Current is App app)
                {
                    app.Services?.GetService<IWebAppDragService>()?.Clear();
                }

                if (releasedOutside && offlineCount > 0)
                {
                    Dispatcher.UIThread.Post(ShowOfflineDragAlert);
                }
            });
        }

        /// <summary>
        /// Does nothing when the view is not inside a Window or the user has turned the alert off.
        /// </summary>
        private async void ShowOfflineDragAlert()
        {
            if (TopLevel.GetTopLevel(this) is not Window window)
            {
                return;
            }

            var settings = (Avalonia.Application.Current as App)?.Services?.GetRequiredService<ISettings>();

            if (settings?.SuppressOfflineDragAlert == true)
            {
                return;
            }

            var builder = FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.AlertDialog
                .Create(Localization.Localized.OfflineDragAlertTitle, Localization.Localized.OfflineDragAlertDescription)
                .WithBlockingBackground(true)
                .WithPrimaryButton(Localization.Localized.ButtonOk, null, true);

            // The opt-out is offered only when settings resolved, because choosing it stores the
            // choice through them.
            if (settings != null)
            {
                builder.WithOptOut(
                    FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types.AlertOptOutType.Permanent,
                    () => settings.SetSuppressOfflineDragAlert(true),
                    Localization.Localized.ConfirmationDontShowAgain);
            }

            await builder.ShowDialog<bool>(window);
        }

        private async void OnContextMenuClosed(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipViewerViewModel clipViewerViewModel)
            {
                return;
            }

            var menuViewModel = clipViewerViewModel.WebAppContextMenuViewModel;
            // The reason is read before it is reset, so the next menu starts clean while this
            // one's reason still reaches the web app.
            var closeReason = menuViewModel.CloseReason;
            menuViewModel.ResetCloseReason();
            await clipViewerViewModel.ClipViewerWebApp.NotifyContextMenuClosedAsync(closeReason);
        }

        private void ShowContextMenu(ShowWebAppContextMenuMessage message)
        {
            var menu = _grid?.ContextMenu;

            if (_grid is null || menu is null || !message.ItemViewModels.Any())
                return;

            // Closing an open menu first lets it reopen at the new position with the new items.
            if (menu.IsOpen)
            {
                menu.Close();
            }

            if (DataContext is not ClipViewerViewModel vm)
                return;

            vm.WebAppContextMenuViewModel.Refresh(message.ItemViewModels, message.ScrubFrameIndex, AreReprocessModifiersHeld());

            menu.Placement = PlacementMode.AnchorAndGravity;
            menu.PlacementAnchor = PopupAnchor.TopLeft;
            menu.PlacementGravity = PopupGravity.BottomRight;
            // A 1×1 rect at the message's X and Y, anchored top-left with bottom-right gravity,
            // opens the menu down and to the right of that point within _grid.
            menu.PlacementRect = new Avalonia.Rect(message.X, message.Y, 1, 1);
            menu.DataContext = vm.WebAppContextMenuViewModel;

            menu.Open(_grid);
        }

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int virtualKey);

        private static bool AreReprocessModifiersHeld()
        {
            const int shiftKey = 0x10;
            const int controlKey = 0x11;

            // The high bit of GetAsyncKeyState's result is set while a key is down, which makes
            // the value negative. Both Shift and Ctrl must be held.
            return GetAsyncKeyState(shiftKey) < 0 && GetAsyncKeyState(controlKey) < 0;
        }
    }
}
