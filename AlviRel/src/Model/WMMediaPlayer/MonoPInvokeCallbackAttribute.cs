using System;

namespace AlviRel.Model.WMMediaPlayer
{
	/// <summary>
	/// Marks a static method that native code calls back, as ahead-of-time compilers require.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class MonoPInvokeCallbackAttribute : Attribute
	{
		public MonoPInvokeCallbackAttribute(Type type)
		{
		}
	}
}
