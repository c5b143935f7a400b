using System;
using System.Threading;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// Runs a registration on its own thread, started by the constructor, and raises the
	/// completed event on that thread when it ends.
	/// </summary>
	internal sealed class RegisterAsyncResult {
		private readonly RegisterCallback _callback;
		private readonly SecureLicenseContext _context;
		private readonly bool _client;
		private readonly object[] _args;
		private readonly EventHandler _completed;
		private readonly Thread _thread;

		public RegisterAsyncResult(RegisterCallback callback, SecureLicenseContext context, bool client, object[] args, EventHandler completed) {
			_callback = callback;
			_context = context;
			_client = client;
			_args = args;
			_completed = completed;
			_thread = new Thread(new ThreadStart(Run));
			_thread.Start();
		}

		private void Run() {
			try {
				_callback(_context, _client, _args);
			}
			finally {
				if (_completed != null) _completed(this, EventArgs.Empty);
			}
		}
	}
}
