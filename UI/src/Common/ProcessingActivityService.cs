/*
 * Hosted service that holds a platform processing activity while the job manager reports
 * processing, and releases it when processing stops. StartAsync subscribes to the processing
 * state. Each update takes the lock, begins the activity on the first true and releases it on
 * false. StopAsync and Dispose mark the service disposed, drop the subscription and release any
 * held activity, after which updates are ignored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace UI.Common;

public sealed class ProcessingActivityService : IHostedService, IDisposable {

	private readonly IJobManager _jobManager;
	private readonly IProcessingActivity _platformActivity;
	private readonly ILogger<ProcessingActivityService> _logger;
	private readonly object _gate;
	private IDisposable _subscription;
	private IDisposable _activity;
	private bool _disposed;

	public ProcessingActivityService(IJobManager jobManager, IProcessingActivity platformActivity, ILogger<ProcessingActivityService> logger) {
		_jobManager = jobManager;
		_platformActivity = platformActivity;
		_logger = logger;
		_gate = new object();
	}

	public Task StartAsync(CancellationToken cancellationToken) {
		_subscription = _jobManager.SubscribeProcessingState(Update);
		return Task.CompletedTask;
	}

	private void Update(bool processing) {
		lock (_gate) {
			if (_disposed) {
				return;
			}

			try {
				// Repeated true updates keep the one existing activity instead of beginning
				// another.
				if (processing && _activity == null) {
					_activity = _platformActivity.Begin();
					_logger.LogDebug("Processing activity acquired");
				}
				else if (!processing) {
					Release();
				}
			}
			catch (Exception exception) {
				_logger.LogError(exception, "Could not update processing activity protection");
			}
		}
	}

	private void Release() {
		if (_activity == null) {
			return;
		}

		_activity.Dispose();
		_activity = null;
		_logger.LogDebug("Processing activity released");
	}

	public Task StopAsync(CancellationToken cancellationToken) {
		Dispose();
		return Task.CompletedTask;
	}

	public void Dispose() {
		lock (_gate) {
			// Set under the lock so that any update that takes the lock later sees it and returns.
			_disposed = true;
			_subscription?.Dispose();
			_subscription = null;
			try {
				Release();
			}
			catch (Exception exception) {
				_logger.LogError(exception, "Could not release processing activity protection");
			}
		}
	}

}
