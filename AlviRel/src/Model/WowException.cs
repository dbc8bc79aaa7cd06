using System;

namespace AlviRel.Model
{
	/// <summary>
	/// A known problem that ExceptionHandler.HandleKnownIssue tells the user of; NavigateBack asks
	/// to leave the current view afterwards.
	/// </summary>
	public class WowException : Exception
	{
		public virtual bool NavigateBack => false;
	}
}
