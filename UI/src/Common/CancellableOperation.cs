/*
 * Runs async operations so that starting a new one cancels the one before it. Each run gets its
 * own CancellationTokenSource, and only the latest is kept as current. After Dispose, RunAsync
 * returns without calling the function.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using UI.Common;

namespace UI.Common;

/// <summary>
/// A class to try to ensure only one concurrent operation at a time
/// </summary>
public sealed class CancellableOperation : ICancellableOperation, IDisposable {

	private readonly object _lock = new object();
	private CancellationTokenSource _current = null;
	private bool _isDisposed = false;

	public async Task RunAsync(Func<CancellationToken, Task> func) {
		// A null source means the operation has been disposed.
		CancellationTokenSource cancellationTokenSource = Start();
		if (cancellationTokenSource == null) {
			return;
		}

		try {
			await func(cancellationTokenSource.Token);
		}
		finally {
			// Clears current only if no newer run has replaced it, so an older run that finishes
			// late does not drop the newer run's source.
			Complete(cancellationTokenSource);
			cancellationTokenSource.Dispose();
		}
	}

	private CancellationTokenSource Start() {
		lock (_lock) {
			if (_isDisposed) {
				return null;
			}

			// The previous run's token is cancelled; that run's RunAsync still finishes on its
			// own.
			_current?.Cancel();
			_current?.Dispose();
			_current = new CancellationTokenSource();
			return _current;
		}
	}

	private void Complete(CancellationTokenSource cancellationTokenSource) {
		lock (_lock) {
			if (ReferenceEquals(_current, cancellationTokenSource)) {
				_current = null;
			}
		}
	}

	public void Cancel() {
		lock (_lock) {
			_current?.Cancel();
			_current?.Dispose();
			_current = null;
		}
	}

	public void Dispose() {
		lock (_lock) {
			if (_isDisposed) {
				return;
			}

			_isDisposed = true;
			_current?.Cancel();
			_current?.Dispose();
			_current = null;
		}
	}

}
