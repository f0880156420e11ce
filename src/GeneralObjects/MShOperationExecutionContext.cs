/*
 * Adapts a delegate into an operation handler and defines the shape a UI step returns: an
 * acceptance flag, a JSON object of data and a message.
 */
namespace ElveBex.GeneralObjects
{
	using System;
	using Newtonsoft.Json;
	using System.Windows.Forms;
	using Microsoft.Office.Interop.Excel;

	public class MShDelegateOperationHandler : IMShOperationHandler
	{
		private readonly Func<MShOperationExecutionContext, MShOperationResult> _executor;

		public MShDelegateOperationHandler(
			Func<MShOperationExecutionContext, MShOperationResult> executor)
		{
			// Checked here so Execute never invokes a null delegate; Execute passes the context
			// straight through and lets exceptions propagate.
			if (executor == null)
				throw new ArgumentNullException(nameof(executor));

			_executor = executor;
		}

		public MShOperationResult Execute(MShOperationExecutionContext context)
		{
			return _executor(context);
		}
	}

	public class MShOperationUiResult
	{
		public bool Accepted { get; set; }
		public Newtonsoft.Json.Linq.JObject Data { get; set; }
		public string Message { get; set; }

		public MShOperationUiResult()
		{
		}
	}
}
