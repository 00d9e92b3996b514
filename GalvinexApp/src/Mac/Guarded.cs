/*
 * Keeps an exception thrown inside a native callback from crossing back into the Objective-C
 * runtime or libdispatch: the callbacks catch it and hand it here, and it goes to the program's
 * log. Log is set by MacParts.Create.
 */
using System;

namespace Galvinex.App.Mac;

/// <summary>Where the Mac callbacks report what went wrong inside them.</summary>
internal static class Guarded
{
	public static Action<string>? Log { get; set; }

	public static void Report(string what, Exception ex)
	{
		// The log itself failing must not escape into native code either.
		try { Log?.Invoke("[mac  ] " + what + ": " + ex.GetType().Name + ": " + ex.Message); }
		catch (Exception) { }
	}
}
