/*
 * Runs managed work on libdispatch queues. Queue makes a serial queue; Sync waits for the work and
 * throws its exception again on the caller's thread, Async hands the work over and reports an
 * exception through Guarded, since nobody waits for it. The work travels to the queue as a GCHandle
 * in the context pointer and is freed once it has run.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Galvinex.App.Mac;

/// <summary>Grand Central Dispatch, for the Bluetooth queue and the picture's two queues.</summary>
internal static class Gcd
{
	private const string LibSystem = "/usr/lib/libSystem.B.dylib";

	[DllImport(LibSystem)] private static extern nint dispatch_queue_create(string label, nint attributes);
	[DllImport(LibSystem)] private static extern unsafe void dispatch_sync_f(nint queue, nint context, delegate* unmanaged[Cdecl]<nint, void> work);
	[DllImport(LibSystem)] private static extern unsafe void dispatch_async_f(nint queue, nint context, delegate* unmanaged[Cdecl]<nint, void> work);

	/// A serial queue: its work runs one piece at a time, in the order it was given.
	public static nint Queue(string label)
	{
		nint queue = dispatch_queue_create(label, 0);
		return queue is not 0 ? queue : throw new InvalidOperationException("the dispatch queue " + label + " was not made");
	}

	public static unsafe void Sync(nint queue, Action work)
	{
		var job = new Job(work);
		GCHandle handle = GCHandle.Alloc(job);
		try { dispatch_sync_f(queue, GCHandle.ToIntPtr(handle), &Run); }
		finally { handle.Free(); }
		job.Error?.Throw();
	}

	public static unsafe void Async(nint queue, Action work)
	{
		GCHandle handle = GCHandle.Alloc(new Job(work, freeAfter: true));
		dispatch_async_f(queue, GCHandle.ToIntPtr(handle), &Run);
	}

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
	private static void Run(nint context)
	{
		GCHandle handle = GCHandle.FromIntPtr(context);
		var job = (Job)handle.Target!;
		try { job.Work(); }
		catch (Exception ex)
		{
			// An exception may not cross into libdispatch: a waiting caller gets it back, otherwise it is logged.
			if (job.FreeAfter) Guarded.Report("queued work", ex);
			else job.Error = ExceptionDispatchInfo.Capture(ex);
		}
		finally { if (job.FreeAfter) handle.Free(); }
	}

	private sealed class Job(Action work, bool freeAfter = false)
	{
		public Action Work { get; } = work;
		public bool FreeAfter { get; } = freeAfter;
		public ExceptionDispatchInfo? Error { get; set; }
	}
}
