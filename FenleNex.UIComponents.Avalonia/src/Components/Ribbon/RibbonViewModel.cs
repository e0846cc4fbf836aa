using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon;

/// <summary>
/// View model for the application ribbon.
/// </summary>
public class RibbonViewModel : INotifyPropertyChanged {
	/// <summary>
	/// Hide the ribbon on application launch?
	/// </summary>
	private bool _hideRibbon = true;

	/// <summary>
	/// Animation duration (in milliseconds) for the ribbon div on application launch.
	/// </summary>
	private const int INITIALIZATION_ANIMATION_DELAY = 300;

	/// <summary>
	/// The length of time we should show the updates ribbon before hiding it again.
	/// </summary>
	private const int HIDE_UPDATES_RIBBON_TIMEOUT = 60000;

	/// <summary>
	/// The delay between hiding the updates ribbon and updating the view model again.
	/// </summary>
	private const int UPDATE_VIEWMODEL_DELAY = 1000;

	private RibbonState _ribbonState;
	private string _ribbonText;
	private bool _ribbonVisibility;
	private bool _isInitialized;
	private bool _updatesShown;
	private double _animationDistance = 50;

	private RibbonInfo _ribbonInfo;

	public delegate void ButtonClickCallback(RibbonState ribbonState);

	/// <summary>
	/// Fires when the user clicks the ribbon button.
	/// </summary>
	public event ButtonClickCallback ButtonClicked;

	/// <summary>
	/// Let's us bind properties in the XAML.
	/// </summary>
	public System.Windows.Input.ICommand RibbonClickedCommand { get; private set; }

	public RibbonViewModel() {
		RibbonClickedCommand = new RelayCommand(RibbonClicked);
		IsInitialized = false;
	}



	/// <summary>
	/// Initializes the ribbon.
	/// </summary>
	/// <param name="ribbonInfo">The info for the ribbon to show.</param>
	public void Initialize(RibbonInfo ribbonInfo) {
		_ribbonInfo = ribbonInfo;

		// Reset state since this might be called at any point.
		_updatesShown = false;
		// The ribbon starts hidden and is only revealed by the delayed animation below.
		HideRibbon = true;

		// Update the view model.
		UpdateViewModel(false);

		// Set completed.
		IsInitialized = true;

		// All wired up, show the ribbon.
		if (RibbonVisibility) {
			// UpdateViewModel ran with animate false, so this is the only slide-in for the first
			// display.
			AnimateInAfterDelay();
		}
	}

	/// <summary>
	/// Alternate version of the init where the ribbon info can be grabbed determined during the method.
	/// </summary>
	public async Task InitializeAsync(Func<Task<RibbonInfo>> ribbonInfoProvider) {
		if (ribbonInfoProvider == null) {
			throw new ArgumentNullException(nameof(ribbonInfoProvider));
		}

		// Reset state since this might be called at any point.
		HideRibbon = true;
		// Cleared before awaiting the provider so clicks are ignored while the new info loads;
		// Initialize sets it again.
		IsInitialized = false;

		var ribbonInfo = await ribbonInfoProvider();
		// A provider returning null reaches UpdateViewModel, which reads members of the info
		// without a null check.
		Initialize(ribbonInfo);
	}



	/// <summary>
	/// Animates the ribbon into view after a delay.
	/// </summary>
	private void AnimateInAfterDelay() {
		_ = Task.Run(async () => {
			// Waits 300 ms before clearing HideRibbon so the view can play its slide-in.
			await Task.Delay(INITIALIZATION_ANIMATION_DELAY);

			// Rechecked after the delay because the ribbon may have been made invisible meanwhile.
			if (RibbonVisibility) {
				HideRibbon = false;
			}
		});
	}

	/// <summary>
	/// Updates the state of the ribbon view-model.
	/// </summary>
	/// <param name="animate">Should the ribbon animate in?</param>
	private void UpdateViewModel(bool animate = true) {
		// Defaults apply to release builds and unknown release types: hidden state, empty text,
		// not visible.
		RibbonState ribbonState = RibbonState.HIDDEN;
		string ribbonText = string.Empty;
		bool ribbonVisibility = false;

		// Update the ribbon based on the running product.
		switch (_ribbonInfo.RibbonReleaseType) {
			case RibbonReleaseType.ALPHA:
				ribbonState = RibbonState.ALPHA;
				ribbonText = GetVersionText(_ribbonInfo);
				ribbonVisibility = true;
				break;
			case RibbonReleaseType.BETA:
				ribbonState = RibbonState.BETA;
				ribbonText = GetVersionText(_ribbonInfo);
				ribbonVisibility = true;
				break;
			case RibbonReleaseType.RELEASE:
				// No need for a banner here.
				break;
			default:
				break;
		}

		// Show any licensing messages.
		if (!_ribbonInfo.Licensed) {
			ribbonState = RibbonState.UNLICENSED;
			if (string.IsNullOrEmpty(_ribbonInfo.UnlicensedText)) {
				ribbonText = string.Empty;
				// With no unlicensed text the ribbon stays hidden even on alpha or beta builds,
				// because this overwrites their visibility.
				ribbonVisibility = false;
			} else {
				ribbonText = _ribbonInfo.UnlicensedText;
				ribbonVisibility = true;
			}
		}

		// Show the trial info (can override the unlicensed settings since you have a trial.)
		if (_ribbonInfo.Trial) {
			// Comes after the licensing block, so a trial always replaces the unlicensed state and
			// text.
			ribbonState = RibbonState.TRIAL;

			// Customize the message based on how many days are left.
			ribbonText = _ribbonInfo.NumberOfDaysLeftInTrial == 0 ? Localized.RibbonTrialExpired
				: _ribbonInfo.NumberOfDaysLeftInTrial == 1 ? Localized.RibbonTrialOneDayLeft
				: string.Format(Localized.RibbonTrialDaysLeft, _ribbonInfo.NumberOfDaysLeftInTrial);

			ribbonVisibility = true;
		}

		// If there are any updates, show that too. This can override the unlicensed state
		// because it is an attempt to get a valid license!
		// Only show the number of updates if they both exist and we haven't previously shown an
		// update ribbon - we don't want to show this more that once to the user as it gets in
		// the way.
		if (_ribbonInfo.NumberOfUpdates > 0 && !_updatesShown) {
			// Checked last so an update notice takes priority over release, licensing and trial
			// states while it has not yet been shown.
			ribbonState = RibbonState.UPDATES;
			// For example 1 update uses the single-update text, while 3 formats the plural text
			// with 3.
			ribbonText = _ribbonInfo.NumberOfUpdates == 1 ? Localized.RibbonOneUpdateAvailable :
				string.Format(Localized.RibbonUpdatesAvailable, _ribbonInfo.NumberOfUpdates);
			ribbonVisibility = true;
		}

		// Update ViewModel
		RibbonState = ribbonState;
		RibbonText = ribbonText;
		RibbonVisibility = ribbonVisibility;

		// Hide the update ribbon again after a while.
		if (RibbonState == RibbonState.UPDATES) {
			// Update notices skip the slide-in path here; they are shown for 60000 ms (one minute)
			// and then hidden.
			HideRibbonAfterTimeout(HIDE_UPDATES_RIBBON_TIMEOUT);
		} else if (RibbonVisibility && animate && IsInitialized) {
			// And animate in everything else.
			AnimateInAfterDelay();
		}
	}

	/// <summary>
	/// Hides the ribbon after a timeout.
	/// </summary>
	/// <param name="timeout">The timeout in milliseconds.</param>
	private void HideRibbonAfterTimeout(int timeout) {
		_ = Task.Run(async () => {
			await Task.Delay(timeout);
			// Runs on a thread-pool thread, so property-changed events from here are raised off
			// the UI thread.
			HideRibbon = true;
			// Set before the rebuild so the update notice is skipped from then on; without it the
			// rebuild would show updates again and restart this timer in a loop.
			_updatesShown = true;

			await Task.Delay(UPDATE_VIEWMODEL_DELAY);
			// After the hide and the flag, this re-run falls back to the alpha, beta, unlicensed
			// or trial banner, which then animates in again because IsInitialized is true.
			UpdateViewModel();
		});
	}

	/// <summary>
	/// Gets the version text for the ribbon.
	/// </summary>
	/// <param name="ribbonInfo">The ribbon info.</param>
	/// <returns>The ribbon version text for the ribbon info.</returns>
	private string GetVersionText(RibbonInfo ribbonInfo) {
		if (ribbonInfo.RunningVersion != null) {
			// A build of 0 is dropped, so 2.3.0 shows as "2.3" and 2.3.4 stays "2.3.4".
			var version = ribbonInfo.RunningVersion.Build == 0 ?
				$"{ribbonInfo.RunningVersion.Major}.{ribbonInfo.RunningVersion.Minor}" :
				$"{ribbonInfo.RunningVersion.Major}.{ribbonInfo.RunningVersion.Minor}.{ribbonInfo.RunningVersion.Build}";

			var releaseText = ribbonInfo.RibbonReleaseType switch {
				RibbonReleaseType.ALPHA => $"- α ({ribbonInfo.RunningVersion.Revision})",
				RibbonReleaseType.BETA => $"- β",
				RibbonReleaseType.RELEASE => string.Empty,
				_ => string.Empty
			};

			// A non-empty beta override replaces the whole text, version included.
			if (ribbonInfo.RibbonReleaseType == RibbonReleaseType.BETA && !string.IsNullOrEmpty(ribbonInfo.BetaOverrideText)) {
				return $"{ribbonInfo.BetaOverrideText}";
			}

			// Version text
			return $"{version} {releaseText}";
		}

		// Without a running version, alpha and beta builds show an empty banner that is still
		// visible.
		return string.Empty;
	}

	/// <summary>
	/// The ribbon got clicked.
	/// </summary>
	private void RibbonClicked() {
		// Clicks only reach listeners once initialized and while the ribbon is both visible and
		// not hidden.
		if (IsInitialized && RibbonVisibility && !HideRibbon) {
			ButtonClicked?.Invoke(RibbonState);
		}
	}

	#region Attributes
	public RibbonState RibbonState {
		get {
			return _ribbonState;
		}
		set {
			_ribbonState = value;
			OnPropertyChanged();
		}
	}

	public string RibbonText {
		get {
			return _ribbonText;
		}
		set {
			_ribbonText = value;
			OnPropertyChanged();
		}
	}

	public bool HideRibbon {
		get {
			return _hideRibbon;
		}
		set {
			_hideRibbon = value;
			OnPropertyChanged();
		}
	}

	public bool RibbonVisibility {
		get {
			return _ribbonVisibility;
		}
		set {
			_ribbonVisibility = value;
			OnPropertyChanged();
		}
	}

	public bool IsInitialized {
		get {
			return _isInitialized;
		}
		private set {
			_isInitialized = value;
			OnPropertyChanged();
		}
	}

	public double AnimationDistance {
		get {
			return _animationDistance;
		}
		set {
			// Only this property skips the event when the value is unchanged; the others always
			// raise it.
			if (_animationDistance != value) {

				_animationDistance = value;
				OnPropertyChanged();
			}
		}
	}

	#endregion

	#region INotifyPropertyChanged

	/// <summary>
	/// Notify a property has changed.
	/// </summary>
	/// <param name="propertyName">The property name that changed.</param>
	protected void OnPropertyChanged([CallerMemberName] string propertyName = "") {
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}


	public event PropertyChangedEventHandler PropertyChanged;



	#endregion
}
