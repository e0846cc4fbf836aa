/*
 * Builds and shows an alert window whose title, description, images, buttons, timeout and opt-out
 * are set through chained With… calls and kept in an AlertDialogViewModel that the XAML binds to.
 * Show displays it without waiting, and the ShowDialog overloads wait for it to close;
 * ShowDialog<TResult> also returns the value the view model passes to CloseRequested. Closing
 * cancels any pending timeout, unhooks the handlers and releases a background wait if one is
 * blocked on the reset event. When an owner is given, the dialog can be stacked over a
 * semi-transparent backdrop window sized to that owner, and it is centered on the owner; without
 * one it is centered on the screen. Text that begins with "md:" is turned into inline runs with
 * simple bold, italic, underline and strikethrough markers.
 */
#nullable disable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.ViewModels;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;

public partial class AlertDialog : Window
{
    /// <summary>
    /// Value passed by the view model's CloseRequested event; read by ShowDialog&lt;TResult&gt;
    /// after the dialog closes.
    /// </summary>
    private object _result;
    /// <summary>
    /// Null until WithTimeout is called; ProcessTimeout starts a timer only for a positive duration
    /// and a non-null action.
    /// </summary>
    private (TimeSpan duration, Action actionOnTimeout)? _timeout;
    /// <summary>
    /// Non-null while a timeout is pending; ProcessTimeout uses it as a guard so the timer starts
    /// at most once, and the Closed handler cancels and clears it.
    /// </summary>
    private CancellationTokenSource _timeoutCancellationSource;
    /// <summary>
    /// Created only on the owner-less ShowDialog path; a thread-pool thread waits on it until the
    /// Closed handler sets it.
    /// </summary>
    private System.Threading.ManualResetEvent _resetEvent;
    private TextBlock _titleBlock;
    private TextBlock _descriptionBlock;

    public AlertDialogViewModel ViewModel { get; }

    public string Title
    {
        get => ViewModel.Title;
        set
        {
            // The view model receives the raw value, "md:" prefix included, while the TextBlock
            // receives either the formatted runs or the plain text. The TextBlock field is
            // assigned only in the two-argument constructor.
            if (value.StartsWith("md:"))
                ProcessMarkDownText(_titleBlock, value);
            else
                _titleBlock.Text = value;

            ViewModel.Title = value;
        }
    }

    public string Description
    {
        get => ViewModel.Description;
        set
        {
            if (value.StartsWith("md:"))
                ProcessMarkDownText(_descriptionBlock, value);
            else
                _descriptionBlock.Text = value;

            ViewModel.Description = value;
        }
    }

    /// <summary>
    /// Same flag WithAnimatedSpinner sets.
    /// </summary>
    public bool AnimatedSpinnerVisible
    {
        get => ViewModel.IsAnimatedSpinnerVisible;
        set => ViewModel.IsAnimatedSpinnerVisible = value;
    }

    /// <summary>
    /// True unless WithBlockingBackground(false) is called; read only by ShowOwnedDialogAsync.
    /// </summary>
    private bool _useBlockingBackground = true;

    public AlertDialog()
    {
        MacOsChildWindowAttachment.Track(this);
        ViewModel = new AlertDialogViewModel();
        DataContext = ViewModel;
        // The view model requests closing through this event, which gives OnCloseRequested the
        // result to store.
        ViewModel.CloseRequested += OnCloseRequested;
    }

    public AlertDialog(
        string title,
        string description) : this()
    {
        // The XAML must be loaded before FindControl can find the two TextBlocks the Title and
        // Description setters write into.
        InitializeComponent();

        _titleBlock = this.FindControl<TextBlock>("TitleBlock");
        _descriptionBlock = this.FindControl<TextBlock>("DescriptionBlock");

        // Title and description are applied on Loaded, after the template is in place, instead of
        // directly in the constructor.
        Loaded += (s, e) =>
        {
            Title = title;
            Description = description;
        };

        Closed += AlertDialog_Closed;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnCloseRequested(object sender, object result)
    {
        // Stored before Close so that ShowDialog<TResult>, which resumes after closing, can read
        // it.
        _result = result;
        Close();
    }

    private void AlertDialog_Closed(object sender, EventArgs e)
    {
        // Stops a pending Task.Delay in ProcessTimeout so the timeout action cannot run after the
        // window has closed.
        _timeoutCancellationSource?.Cancel();
        _timeoutCancellationSource?.Dispose();
        _timeoutCancellationSource = null;
        ViewModel.CloseRequested -= OnCloseRequested;
        Closed -= AlertDialog_Closed;
        // Lets the thread-pool wait in the owner-less ShowDialog return, which completes that
        // call.
        _resetEvent?.Set();
        _resetEvent?.Close();
    }

    /// <summary>
    /// Creates a new AlertDialog with the specified title and description.
    /// </summary>
    public static AlertDialog Create(string title, string description)
    {
        return new AlertDialog(title, description);
    }

    /// <summary>
    /// Adds a logo image to the dialog header.
    /// </summary>
    public AlertDialog WithLogo(Bitmap logo)
    {
        if (logo != null)
        {
            ViewModel.Logo = logo;
            // The logo also becomes the window icon.
            this.Icon = new WindowIcon(logo);
        }

        return this;
    }

    /// <summary>
    /// Adds a banner image at the top of the dialog.
    /// </summary>
    public AlertDialog WithBannerImage(Bitmap image)
    {
        if (image != null)
        {
            ViewModel.BannerImage = image;
        }

        return this;
    }

    /// <summary>
    /// Configures opt-out functionality for the dialog.
    /// </summary>
    public AlertDialog WithOptOut(AlertOptOutType optOutType, Action actionOnOptOut, string optOutTextOverride = null)
    {
        ViewModel.ConfigureOptOut(optOutType, actionOnOptOut, optOutTextOverride);
        return this;
    }

    /// <summary>
    /// Shows an animated spinner next to the title.
    /// </summary>
    public AlertDialog WithAnimatedSpinner()
    {
        ViewModel.IsAnimatedSpinnerVisible = true;
        return this;
    }

    /// <summary>
    /// Sets a timeout after which the dialog will automatically close and perform an action.
    /// </summary>
    public AlertDialog WithTimeout(TimeSpan duration, Action actionOnTimeout)
    {
        _timeout = (duration, actionOnTimeout);
        // ProcessTimeout calls ViewModel.HandleTimeout when the delay ends rather than calling
        // this action itself, so the view model keeps its own copy.
        ViewModel.TimeoutAction = actionOnTimeout;
        return this;
    }

    /// <summary>
    /// Configures the dialog to use inline buttons (horizontal layout vs vertical).
    /// </summary>
    public AlertDialog WithInlineButtons()
    {
        ViewModel.UseInlineButtons = true;
        return this;
    }

    /// <summary>
    /// Enables or disables the dimmed backdrop shown over the owner window.
    /// </summary>
    public AlertDialog WithBlockingBackground(bool enabled = true)
    {
        _useBlockingBackground = enabled;
        return this;
    }

    /// <summary>
    /// Adds a primary button to the dialog.
    /// </summary>
    public AlertDialog WithPrimaryButton(string text, Action actionOnClick = null, bool closeOnClick = true)
    {
        ViewModel.AddButton(AlertButtonStyle.Primary, text, actionOnClick, closeOnClick, null);
        return this;
    }

    /// <summary>
    /// Adds a secondary button to the dialog.
    /// </summary>
    public AlertDialog WithSecondaryButton(string text, Action actionOnClick = null, bool closeOnClick = true)
    {
        ViewModel.AddButton(AlertButtonStyle.Secondary, text, actionOnClick, closeOnClick, null);
        return this;
    }

    /// <summary>
    /// Adds a destructive button to the dialog (for dangerous actions like delete).
    /// </summary>
    public AlertDialog WithDestructiveButton(string text, Action actionOnClick = null, bool closeOnClick = true)
    {
        ViewModel.AddButton(AlertButtonStyle.Destructive, text, actionOnClick, closeOnClick, null);
        return this;
    }

    /// <summary>
    /// Adds a tertiary button to the dialog.
    /// </summary>
    public AlertDialog WithTertiaryButton(string text, Action actionOnClick = null, bool closeOnClick = true)
    {
        ViewModel.AddButton(AlertButtonStyle.Tertiary, text, actionOnClick, closeOnClick, null);
        return this;
    }

    /// <summary>
    /// Adds a button with a custom return value.
    /// </summary>
    public AlertDialog WithButtonWithReturnValue(AlertButtonStyle style, string text, object returnValue)
    {
        ViewModel.AddButton(style, text, null, true, returnValue);
        return this;
    }

    /// <summary>
    /// Configures an external condition to close the dialog.
    /// </summary>
    public AlertDialog WithExternalCloseCondition(Action<Action> setupAction)
    {
        if (setupAction != null)
        {
            // The caller may call this action from any thread; it posts to the UI thread and
            // closes only while the window is still loaded.
            var closeAction = () =>
            {
                global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (IsLoaded)
                    {
                        Close();
                    }
                });
            };

            setupAction(closeAction);
        }

        return this;
    }

    /// <summary>
    /// Shows the dialog without blocking the current thread.
    /// </summary>
    public void Show(Window owner = null)
    {
        // The view model is asked to add its default button before the window appears.
        ViewModel.AddDefaultButton();

        global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            // An explicitly passed owner wins over the Owner property; the property is then
            // cleared and the owner is passed to base.Show instead.
            owner = owner ?? (Window)Owner;
            Owner = null;

            // Runs on the UI thread, just before the window is shown, so the timeout counts from
            // the moment it appears.
            ProcessTimeout();

            if (owner == null)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                base.Show();
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                base.Show(owner);
            }
        });
    }

    /// <summary>
    /// Shows the dialog and completes when it is closed.
    /// </summary>
    public async Task ShowDialog(Window owner = null)
    {
        ViewModel.AddDefaultButton();
        // Called here before the owner check; when this path later calls Show, the second
        // ProcessTimeout does nothing because the cancellation source is already set.
        ProcessTimeout();
        owner = owner ?? (Window)Owner;
        Owner = null;

        if (owner == null)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The wait runs on a thread-pool thread so the UI thread stays free to show and run
            // the window. Show posts the actual showing to the UI thread, and Closed sets the
            // event that ends WaitOne.
            await Task.Run(async () =>
            {
                _resetEvent = new System.Threading.ManualResetEvent(false);
                Show(owner);
                _resetEvent.WaitOne();
            });

            return;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            await ShowOwnedDialogAsync(owner);
        }
    }

    /// <summary>
    /// Shows the dialog and returns a result of type T.
    /// </summary>
    public async Task<TResult> ShowDialog<TResult>(Window owner = null)
    {
        ViewModel.AddDefaultButton();
        ProcessTimeout();
        owner = owner ?? (Window)Owner;
        Owner = null;

        if (owner == null)
        {
            // Without an owner this goes through the non-generic ShowDialog, which waits on the
            // reset event until the window has closed.
            await ShowDialog(owner);
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            await ShowOwnedDialogAsync(owner);
        }

        // A dialog closed without a stored result, such as one closed by an external close
        // condition, gives default(TResult).
        if (_result == null)
            return default(TResult);

        if (_result is TResult tResult)
            return tResult;

        // Values of another type are converted when possible. For example, a button return value
        // of "42" asked for as int gives 42, while "abc" as int fails and gives default, which is
        // 0.
        try
        {
            return (TResult)Convert.ChangeType(_result, typeof(TResult));
        }
        catch
        {
            return default(TResult);
        }
    }

    private async Task ShowOwnedDialogAsync(Window owner)
    {
        // With the backdrop turned off, the dialog is simply modal over the owner.
        if (_useBlockingBackground == false)
        {
            await base.ShowDialog(owner);
            return;
        }

        // A borderless, non-resizable window with a black brush at alpha 77 of 255, about 30
        // percent opaque, that covers the owner's client area to dim it.
        var backdrop = new Window
        {
            WindowDecorations = WindowDecorations.None,
            ShowInTaskbar = false,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            TransparencyLevelHint =
            [
                WindowTransparencyLevel.Transparent
            ],
            Background = new global::Avalonia.Media.SolidColorBrush(Color.FromArgb(77, 0, 0, 0))
        };

        MacOsChildWindowAttachment.Track(backdrop);

        // Task to wait for backdrop to close
        Task backdropClosed = null;

        // The backdrop keeps to the owner's client area: its top-left corner is the owner's client
        // origin in screen coordinates, and its size is the owner's ClientSize.
        void SyncBackdropBounds(object sender, EventArgs args)
        {
            backdrop.Position = owner.PointToScreen(new Point());
            backdrop.Width = owner.ClientSize.Width;
            backdrop.Height = owner.ClientSize.Height;
        }

        // PropertyChanged fires for every property, so only ClientSize changes trigger a resize.
        void OnOwnerPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property == TopLevel.ClientSizeProperty)
            {
                SyncBackdropBounds(sender, args);
            }
        }

        owner.PositionChanged += SyncBackdropBounds;
        owner.PropertyChanged += OnOwnerPropertyChanged;
        
        try
        {
            // Sized once before showing, because the handlers only react to later moves and
            // resizes.
            SyncBackdropBounds(null, EventArgs.Empty);

            // The backdrop is modal over the owner, and the dialog is then modal over the
            // backdrop, so the owner cannot be reached until both close. The backdrop's task is
            // kept so the finally block can await it.
            backdropClosed = backdrop.ShowDialog(owner);

            await base.ShowDialog(backdrop);
        }
        finally
        {
            // Clean up event handlers
            owner.PositionChanged -= SyncBackdropBounds;
            // Handlers are removed even if showing throws, so the owner no longer refers to the
            // backdrop.
            owner.PropertyChanged -= OnOwnerPropertyChanged;

            // Closing the backdrop is what lets its own ShowDialog task complete.
            backdrop.Close();

            // Ensure backdrop is fully closed
            if (backdropClosed != null)
            {
                await backdropClosed;
            }
        }
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Each button takes an AlertDialogButton from its DataContext; a sender that is not a
        // Button, or a DataContext of another type, passes null to the command.
        var button = (sender as Button)?.DataContext as AlertDialogButton;
        ViewModel.ButtonClickCommand.Execute(button);
    }

    private void ProcessTimeout()
    {
        // Both Show and ShowDialog call this method. The null check on the source makes later
        // calls do nothing until the Closed handler clears it.
        if (_timeoutCancellationSource == null && _timeout.HasValue && _timeout.Value.duration > TimeSpan.Zero && _timeout.Value.actionOnTimeout != null)
        {
            _timeoutCancellationSource = new CancellationTokenSource();
            var cancellationToken = _timeoutCancellationSource.Token;

            // The delay runs through the UI dispatcher, so HandleTimeout runs on the UI thread.
            global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    await Task.Delay(_timeout.Value.duration, cancellationToken);

                    // Also checked after the delay, since closing may cancel the token just as
                    // Task.Delay finishes.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        ViewModel.HandleTimeout();
                    }
                }
                catch (TaskCanceledException)
                {
                    // Timeout was cancelled, which is expected behavior
                }
                catch (Exception)
                {
                }
            });
        }
    }

    private void ProcessMarkDownText(TextBlock textBlock, string text)
    {
        // The "md:" prefix is dropped next, and markers are searched only in the rest of the text.
        textBlock.Text = string.Empty;
        //to remove md: from the text
        text = text.Remove(0, 3);

        var simpleTextPart = string.Empty;
        // The inline collection is created only if the TextBlock has none.
        textBlock.Inlines ??= [];

        for (var i = 0; i < text.Length; i++)
        {
            // Markers come in pairs, and the text between them becomes one styled run. For "Hi
            // *bold*there*bold*!" (length 21), the marker at i=3 flushes "Hi ", the closing marker
            // is found at 14, the run is Substring(9, 5) = "there", i becomes 19 and then 20, and
            // "!" is flushed at the end. A marker needs at least two characters after it to be
            // recognized, so one at the very end stays literal text.
            if (i + 6 < text.Length - 1 && text.Substring(i, 6) == "*bold*")
            {
                textBlock.Inlines.Add(simpleTextPart);
                simpleTextPart = string.Empty;
                
                // When no closing marker follows, only the plain text gathered so far is flushed,
                // and scanning goes on from the next character.
                if (text.IndexOf("*bold*", i + 6) > -1)
                {
                    textBlock.Inlines.Add(new global::Avalonia.Controls.Documents.Run(
                        text.Substring(i + 6, text.IndexOf("*bold*", i + 6) - i - 6))
                    {
                        FontWeight = global::Avalonia.Media.FontWeight.Bold
                    });
                    
                    // Points at the last character of the closing marker, so the loop's i++
                    // resumes just after it.
                    i = text.IndexOf("*bold*", i + 6) + 6 - 1;
                }

                continue;
            }
            
            // Same pairing as bold, with the eight-character "*italic*" marker.
            if (i + 8 < text.Length - 1 && text.Substring(i, 8) == "*italic*")
            {
                textBlock.Inlines.Add(simpleTextPart);
                simpleTextPart = string.Empty;
                
                if (text.IndexOf("*italic*", i + 8) > -1)
                {
                    textBlock.Inlines.Add(new global::Avalonia.Controls.Documents.Run(
                        text.Substring(i + 8, text.IndexOf("*italic*", i + 8) - i - 8))
                    {
                        FontStyle = global::Avalonia.Media.FontStyle.Italic
                    });
                    
                    i = text.IndexOf("*italic*", i + 8) + 8 - 1;
                }

                continue;
            }
            
            // Same pairing, with the eleven-character "*underline*" marker.
            if (i + 11 < text.Length - 1 && text.Substring(i, 11) == "*underline*")
            {
                textBlock.Inlines.Add(simpleTextPart);
                simpleTextPart = string.Empty;
                
                if (text.IndexOf("*underline*", i + 11) > -1)
                {
                    textBlock.Inlines.Add(new global::Avalonia.Controls.Documents.Run(
                        text.Substring(i + 11, text.IndexOf("*underline*", i + 11) - i - 11))
                    {
                        TextDecorations = global::Avalonia.Media.TextDecorations.Underline
                    });
                    
                    i = text.IndexOf("*underline*", i + 11) + 11 - 1;
                }

                continue;
            }
            
            // Same pairing, with the fifteen-character "*strikethrough*" marker.
            if (i + 15 < text.Length - 1 && text.Substring(i, 15) == "*strikethrough*")
            {
                textBlock.Inlines.Add(simpleTextPart);
                simpleTextPart = string.Empty;
                
                if (text.IndexOf("*strikethrough*", i + 15) > -1)
                {
                    textBlock.Inlines.Add(new global::Avalonia.Controls.Documents.Run(
                        text.Substring(i + 15, text.IndexOf("*strikethrough*", i + 15) - i - 15))
                    {
                        TextDecorations = global::Avalonia.Media.TextDecorations.Strikethrough
                    });

                    i = text.IndexOf("*strikethrough*", i + 15) + 15 - 1;
                }

                continue;
            }

            // Any character that does not start a recognized marker is added to the plain text
            // waiting to be flushed.
            simpleTextPart += text[i];
        }

        // Plain text after the last marker, or the whole text when there is no marker, is added
        // here.
        if (simpleTextPart.Length > 0)
        {
            textBlock.Inlines.Add(simpleTextPart);
        }
    }
}
