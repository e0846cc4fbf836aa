/*
 * Wraps an NSProcessInfo activity in an IDisposable: Begin starts a user-initiated activity that
 * still allows idle system sleep, and disposing ends that activity and then releases its token.
 */
using System;
using Foundation;

namespace UI.Common;

public sealed class MacOSProcessingActivity : IProcessingActivity
{
    public IDisposable Begin()
    {
        // Keep App Nap from throttling the process while media is being processed.
        return new Activity(
            NSProcessInfo.ProcessInfo.BeginActivity(NSActivityOptions.UserInitiatedAllowingIdleSystemSleep, "Canopy media processing"));
    }

    private sealed class Activity : IDisposable
    {
        private readonly NSObject token;

        public Activity(NSObject token)
        {
            this.token = token;
        }

        public void Dispose()
        {
            // The activity is ended before the token object that names it is released.
            NSProcessInfo.ProcessInfo.EndActivity(token);
            token.Dispose();
        }
    }
}
