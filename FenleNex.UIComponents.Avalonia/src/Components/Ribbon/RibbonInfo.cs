using System;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon
{
    using System;

    /// <summary>
    /// Contains the information about FenleNex that the Ribbon control will visually display.
    /// </summary>
    public class RibbonInfo
    {
        /// <summary>
        /// Gets or sets the currently running version of FenleNex.
        /// </summary>
        public Version RunningVersion
        {
            // Not validated, and stays null unless a constructor or setter assigns it.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the enumeration that represents the type of FenleNex release currently being run.
        /// </summary>
        public RibbonReleaseType RibbonReleaseType
        {
            // Defaults to RELEASE, so an object built with the parameterless constructor is
            // treated as a release build.
            get;
            set;
        } = RibbonReleaseType.RELEASE;

        /// <summary>
        /// Gets or sets the text that should be displayed in the top right corner of the Ribbon Control,
        /// only when RibbonReleaseType = RibbonReleaseType.BETA.
        /// </summary>
        public string BetaOverrideText
        {
            // Null unless assigned. Per the summary it is only meant to be shown for BETA, but
            // nothing here enforces that.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the user is licensed.
        /// </summary>
        public bool Licensed
        {
            // Defaults to true, so objects from the parameterless or two-argument constructor
            // count as licensed and UnlicensedText goes unused.
            get;
            set;
        } = true;

        /// <summary>
        /// Gets or sets the text that is displayed in the Ribbon when the user is not licensed
        /// and not in trial mode.
        /// </summary>
        public string UnlicensedText
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the user is in trial mode.
        /// </summary>
        public bool Trial
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of days remaining in the trial period.
        /// </summary>
        public int NumberOfDaysLeftInTrial
        {
            // No range check is made, so zero or negative values are stored as given.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of updates that are available.
        /// </summary>
        public int NumberOfUpdates
        {
            // Not bounded. Whatever count the caller passes, including zero or a negative number,
            // is stored unchanged.
            get;
            set;
        }

        /// <summary>
        /// Creates a new <see cref="RibbonInfo"/> object.
        /// </summary>
        public RibbonInfo()
        {
        }

        /// <summary>
        /// Creates a new <see cref="RibbonInfo"/> object.
        /// </summary>
        /// <param name="runningVersion">The version of the application that is running</param>
        /// <param name="ribbonReleaseType">The release type</param>
        public RibbonInfo(Version runningVersion, RibbonReleaseType ribbonReleaseType)
        {
            // The other properties keep their defaults: Licensed true, Trial false, the texts null
            // and the counts zero.
            this.RunningVersion = runningVersion;
            this.RibbonReleaseType = ribbonReleaseType;
        }

        /// <summary>
        /// Creates a new <see cref="RibbonInfo"/> object.
        /// </summary>
        /// <param name="runningVersion">The version of the application that is running</param>
        /// <param name="ribbonReleaseType">The release type</param>
        /// <param name="betaOverrideText">The text displayed in the top right corner</param>
        /// <param name="licensed">Flag to indicate if the user is licensed</param>
        /// <param name="unlicensedText">The text displayed in the ribbon when the user is not licensed</param>
        /// <param name="trial">Indicates if the user is in trial mode</param>
        /// <param name="numberOfDaysLeftInTrial">The number of days left in the trial</param>
        /// <param name="numberOfUpdates">The number of updates available</param>
        public RibbonInfo(Version runningVersion, RibbonReleaseType ribbonReleaseType, string betaOverrideText, bool licensed, string unlicensedText, bool trial, int numberOfDaysLeftInTrial, int numberOfUpdates)
        {
            // Every property is assigned here, so the caller's licensed flag overrides the true
            // default.
            this.RunningVersion = runningVersion;
            this.RibbonReleaseType = ribbonReleaseType;
            this.BetaOverrideText = betaOverrideText;
            this.Licensed = licensed;
            this.UnlicensedText = unlicensedText;
            this.Trial = trial;
            this.NumberOfDaysLeftInTrial = numberOfDaysLeftInTrial;
            this.NumberOfUpdates = numberOfUpdates;
        }
    }
}
