/*
 * Carries the request, its definition, the result and an untyped host object to handlers of an
 * operation-completed event.
 */
namespace ElveBex.GeneralObjects
{
	using System;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;

	public sealed class MShOperationCompletedEventArgs : EventArgs
	{
		public MShOperationRequest Request { get; set; }
		public MShOperationDefinition Definition { get; set; }
		public MShOperationResult Result { get; set; }
		public object Host { get; set; }
	}
}
