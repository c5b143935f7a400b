/*
 * Runs one ValidationStep on its own background thread, which starts in the constructor. Callers
 * can poll IsDone, wait on GetResult, read Failure or call Cancel. The context is given the
 * tracker before the thread starts and told to drop it once the step ends, after the callback has
 * fired. An exception from the step is kept in Failure. When checkSuccess is set, the exception is
 * also reported through the context, unless the abort came from Cancel.
 */
using System;
using System.Threading;

namespace DeployLX.Licensing.Limits
{
	internal sealed class IActivationTracker 
	{
		/// <summary>
		/// Set by Cancel and by any exception from the step. Once set, GetResult returns Canceled
		/// without waiting, and a later ThreadAbortException is not reported as a user abort.
		/// </summary>
		private bool stop = false;
        private readonly EventHandler _callback;
        private readonly Thread _thread;
        private readonly SecureLicenseContext _context;
        private readonly bool _checkSuccess;
		private readonly ValidationStep _function;
        private readonly object[] _parameters;
        private ValidationResult _returnValue;
        private bool _completed = false;
        private Exception _exception;

		public IActivationTracker(ValidationStep function, SecureLicenseContext context, bool checkSuccess, object[] parameters, EventHandler callback) 
		{
            // Registration happens before the thread starts, so the context already holds the
            // tracker when DoValidate's finally block removes it.
            context.TrackActivation(this);
            _callback = callback;
			_context = context;
			_checkSuccess = checkSuccess;
			_function = function;
			_parameters = parameters;
            _thread = new Thread(new ThreadStart(DoValidate));
            _thread.Start();
		}

        public bool IsDone { get { return _completed; } }

		public Exception Failure { get { return _exception; } }

		private void DoValidate() 
		{
			try 
			{
                _returnValue = _function(_context, _checkSuccess, _parameters);
                _completed = true;
			}
			catch (Exception ex) 
			{
                if (_checkSuccess) 
                {
                    if (ex is ThreadAbortException) 
                    {
                        if (!stop)
                            _context.RaiseError("E_AbortedByUser", null, ex, ErrorSeverity.Low);
                    } 
                    else 
                    {
                        _context.RaiseError("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
                    }
                }
                _exception = ex;
                stop = true;
				_completed = true;
			}
			finally 
			{
				if (_callback != null)
					_callback(this, EventArgs.Empty);
				_context.UntrackActivation(this);
			}
		}

        public void Cancel() 
        {
            stop = true;
            _thread.Abort();
            try
            {
                _completed = true;
                if (_callback != null)
                    _callback(this, EventArgs.Empty);
            }
            catch (Exception ex) 
            {
                if (_checkSuccess) 
                {
                    _context.RaiseError("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
                }
            }
        }

        public ValidationResult GetResult()
		{
            if (stop) return ValidationResult.Canceled;
            if (!_completed)
            {
                _thread.Join();
            }
			return _returnValue;
		}
	}
}
