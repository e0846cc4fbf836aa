using FenleNex.Win.SharedDependencies.LicenseController.License;

namespace UI.Helpers;

/// <summary>
/// Launch-time license gate: checks the license, shows the activation window when the current state
/// does not permit initialization, and initializes or de-initializes the operating shell accordingly.
/// While a run is in progress <see cref="IsPending"/> is set; after <see cref="Dispose"/> pending
/// callbacks stop without touching the shell.
/// </summary>
public sealed class LicenseWizardStartup : IDisposable
{
    private readonly Func<Task> check;
    private readonly Func<bool> allowed;
    private readonly Func<Task<LicenseWizardOutcome>> show;
    private readonly Func<Task> initialize;
    private readonly Func<Task> deinitialize;
    private readonly Action cancelled;
    private bool initialized;
    private bool disposed;

    /// <param name="check">Launch-time license checks.</param>
    /// <param name="allowed">Whether the resulting operational state permits initialization.</param>
    /// <param name="show">Presents the activation window.</param>
    /// <param name="initialize">Enables the operating shell.</param>
    /// <param name="deinitialize">Returns the shell to its pre-operating state after activation fails.</param>
    /// <param name="cancelled">Quits after cancellation.</param>
    public LicenseWizardStartup(
        Func<Task> check,
        Func<bool> allowed,
        Func<Task<LicenseWizardOutcome>> show,
        Func<Task> initialize,
        Func<Task> deinitialize,
        Action cancelled)
    {
        this.check = check;
        this.allowed = allowed;
        this.show = show;
        this.initialize = initialize;
        this.deinitialize = deinitialize;
        this.cancelled = cancelled;
    }

    /// <summary>Marks the coordinator stale so queued startup callbacks cannot observe disposed state.</summary>
    public void Dispose()
    {
        disposed = true;
    }

    /// <summary>Gets whether a launch-time license run is in progress.</summary>
    public bool IsPending { get; private set; }

    /// <summary>
    /// Runs the launch-time license gate.
    /// </summary>
    /// <param name="checkLicense">Whether the shell should first recheck the current session.</param>
    /// <returns>Task observed by the fire-and-forget launch callback.</returns>
    public async Task RunAsync(bool checkLicense)
    {
        // Re-entry is refused so that two overlapping runs cannot both show the wizard or
        // initialize twice.
        if (disposed || IsPending)
        {
            return;
        }

        IsPending = true;
        try
        {
            if (checkLicense)
            {
                await check();
            }
            // Every await may outlast disposal, so state is re-checked after each one before the
            // shell is touched.
            if (disposed)
            {
                return;
            }

            if (!allowed())
            {
                // A shell that is already running is torn down before activation is shown, so it
                // never runs while unlicensed.
                if (initialized)
                {
                    await deinitialize();
                    // The flag is cleared only after deinitialization completes; if that throws,
                    // the flag still marks the shell as initialized.
                    initialized = false;
                }
                if (disposed)
                {
                    return;
                }

                var outcome = await show();
                if (disposed)
                {
                    return;
                }
                // Any non-success result quits, and the shell is left uninitialized.
                if (outcome != LicenseWizardOutcome.Success)
                {
                    cancelled();
                    return;
                }
            }

            // An allowed state reaches this point directly. Once initialized, later runs skip
            // initialization, so it happens at most once per success.
            if (!initialized)
            {
                await initialize();
                initialized = true;
            }
        }
        finally
        {
            // Reset in finally, so a failing callback does not block later runs.
            IsPending = false;
        }
    }
}
