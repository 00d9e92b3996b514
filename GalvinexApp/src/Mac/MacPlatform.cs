/*
 * Builds this Mac's platform parts for start-up and answers the window's system questions through
 * Carbon, CoreFoundation and child processes. Create hands the shared log, crash guard and
 * settings to the screen source, the Bluetooth peripheral and MacPlatform. MacPlatform checks
 * Carbon once in its constructor, and CurrentInputSource calls into Carbon only if that check
 * passed, with the crash guard around the first call alone. Settings panes, Finder and the USB
 * report are reached by starting /usr/bin/open and /usr/sbin/ioreg.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Galvinex.Core.App;
using Galvinex.Core.Hid;
using Galvinex.Core.Screen;

namespace Galvinex.App.Mac;

/// <summary>
/// Hands one start-up its platform parts: the picture grabber, the screen-touching section and the
/// glue that speaks to this Mac.
/// </summary>
internal static class MacParts
{
	public static (IScreenSource Source, IHidPeripheral Peripheral, IPlatform Platform) Create(
		FrameStore frames, Action<string> log, CrashGuard guard, Settings settings)
	{
		Guarded.Log = log;

		ObjC.LogUncaughtExceptions(log);

		if (!settings.CallPhoneBack) log("[ble  ] calling a known phone back is switched off in the settings file");

		// The lambda reads KnownPhones each time it runs, so later changes to the settings are
		// seen; with the setting off, the peripheral gets null and no choices.
		CallBackChoices? callBacks = settings.CallPhoneBack
			? new CallBackChoices(() => settings.KnownPhones, settings.RememberPhone, guard)
			: null;

		return (new MacUsbScreenSource(frames, guard, settings.PhoneSound),
			new MacBlePeripheral(Situations.BluetoothName, callBacks),
			new MacPlatform(log, guard));
	}
}

/// <summary>
/// What the window needs that ScreenCapture and Corebluetooth do not give: the input source,
/// the Mac's settings, and the facts about the USB chain.
/// </summary>
internal sealed class MacPlatform : IPlatform
{
	private const string Carbon = "/System/Library/Frameworks/Carbon.framework/Carbon";

	public const string LanguagePart = "language";

	private readonly Action<string> _log;
	private readonly CrashGuard _guard;
	private readonly bool _canTell;
	/// <summary>
	/// Holds the value stored at the kTISPropertyInputSourceID export, not the export's address; it
	/// is set only by the constructor's check.
	/// </summary>
	private IntPtr _sourceIdKey;
	/// <summary>
	/// Becomes true after the first CurrentInputSource call, so later calls skip the crash guard.
	/// </summary>
	private bool _told;
	private const uint Utf8 = 0x08000100;

	/// TIS may not be on every Mac, or its symbols may answer with something else. Checked up
	/// front, and held back for good once the crash guard has tripped on it.
	[DllImport(Carbon)] private static extern IntPtr TISCopyCurrentKeyboardInputSource();
	[DllImport(Carbon)] private static extern IntPtr TISGetInputSourceProperty(IntPtr source, IntPtr key);
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] private static extern IntPtr CFLocaleCopyPreferredLanguages();
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] private static extern IntPtr CFArrayGetCount(IntPtr array);
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] private static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, IntPtr index);
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] private static extern unsafe byte CFStringGetCString(IntPtr text, byte* buffer, IntPtr size, uint encoding);

	/// The system's first preferred language, through plain CoreFoundation.
	public static unsafe string? PreferredLanguage()
	{
		nint all = CFLocaleCopyPreferredLanguages();
		if (all == IntPtr.Zero) return null;
		try
		{
			// An empty preferred-language list gives null rather than an index error.
			if (CFArrayGetCount(all) < 1) return null;
			nint first = CFArrayGetValueAtIndex(all, 0);
			if (first == IntPtr.Zero) return null;

			byte* buffer = stackalloc byte[128];
			// CFStringGetCString returns zero when the text does not fit in the 128 bytes, so an
			// over-long identifier also gives null.
			return CFStringGetCString(first, buffer, 128, Utf8) != 0 ? Marshal.PtrToStringUTF8((nint)buffer) : null;
		}
		finally { ObjC.CFRelease(all); }
	}

	public MacPlatform(Action<string> log, CrashGuard guard)
	{
		_log = log;
		_guard = guard;

		try
		{
			// The && chain stops at the first failure, leaving _canTell false; a tripped guard
			// skips loading entirely. The last step reads the pointer stored at the export and
			// accepts it only when it is non-zero.
			_canTell = !guard.Tripped(LanguagePart) && NativeLibrary.TryLoad(Carbon, out nint lib)
				&& NativeLibrary.TryGetExport(lib, "TISCopyCurrentKeyboardInputSource", out _)
				&& NativeLibrary.TryGetExport(lib, "TISGetInputSourceProperty", out _)
				&& NativeLibrary.TryGetExport(lib, "kTISPropertyInputSourceID", out nint key) && (_sourceIdKey = Marshal.ReadIntPtr(key)) != IntPtr.Zero;
		}
		catch (Exception e) { log("[lang ] the Mac's input language cannot be told: " + e.Message); }
	}

	public bool CanTellInputSource => _canTell;

	public string? CurrentInputSource()
	{
		if (!_canTell) return null;

		bool first = !_told;
		// Only the first call is bracketed by Enter and Leave, so the guard watches just that one
		// call.
		if (first) _guard.Enter(LanguagePart);
		try
		{
			nint source = TISCopyCurrentKeyboardInputSource();
			if (source == IntPtr.Zero) return null;
			try { return ObjC.Text(TISGetInputSourceProperty(source, _sourceIdKey)); }
			finally { ObjC.CFRelease(source); }
		}
		catch (Exception e) { _log("[lang ] " + e.GetType().Name + ": " + e.Message); return null; }
		finally
		{
			// Leave sits in finally so it runs on the early null return and after a caught
			// exception too.
			if (first)
			{
				_told = true;
				_guard.Leave(LanguagePart);
			}
		}
	}

	/// The Camera / Bluetooth pane of the system settings that belongs to the fix.
	public bool OpenSettings(Fix fix)
	{
		string? pane = fix switch
		{
			Fix.OpenCameraSettings => "x-apple.systempreferences:com.apple.preference.security?Privacy_Camera",
			Fix.OpenBluetoothPrivacy => "x-apple.systempreferences:com.apple.preference.security?Privacy_Bluetooth",
			Fix.OpenBluetoothSettings => Environment.OSVersion.Version.Major >= 13
				? "x-apple.systempreferences:com.apple.BluetoothSettings"
				: "x-apple.systempreferences:com.apple.preferences.Bluetooth",
			_ => null,
		};
		// True means only that open was started, not that the pane appeared; unknown fixes return
		// false without starting anything.
		return pane != null && Run("/usr/bin/open", pane);
	}

	/// Finder, its file highlighted.
	public void Reveal(string path) => Run("/usr/bin/open", "-R", path);

	/// <summary>
	/// What the USB half of the chain is to the system: the devices on it and, below them, how the
	/// system handed one over.
	/// </summary>
	public string? SystemFacts()
	{
		try
		{
			ProcessStartInfo psi = new("/usr/sbin/ioreg")
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
			};
			foreach (string argument in new[] { "-p", "IOUSB", "-l", "-w", "0" }) psi.ArgumentList.Add(argument);

			using Process? ioreg = Process.Start(psi);
			if (ioreg == null) return null;

			Task<string> all = ioreg.StandardOutput.ReadToEndAsync();
			// After three seconds without all of ioreg's output, the process is killed and a fixed
			// message is returned instead of null.
			if (!all.Wait(3000))
			{
				try { ioreg.Kill(); } catch (Exception) { }
				return "usb: ioreg did not answer";
			}

			string[] wanted = ["+-o ", "\"USB Product Name\"", "\"USB Vendor Name\"", "\"idVendor\"",
				"\"kUSBCurrentConfiguration\"", "\"bNumConfigurations\"", "\"UsbExclusiveOwner\""];
			// Keeps lines that contain any wanted marker, strips spaces and tree pipes from both
			// ends, and stops at 60. For example, "  | +-o Phone@1" becomes "+-o Phone@1".
			List<string> lines = [.. all.Result.Split('\n')
				.Where(line => wanted.Any(line.Contains))
				.Select(line => line.Trim(' ', '|'))
				.Take(60)];
			return lines.Count == 0 ? "usb: nothing on the sockets" : "usb:\n" + string.Join('\n', lines);
		}
		catch (Exception e) { return "usb: " + e.Message; }
	}

	private bool Run(string program, params string[] arguments)
	{
		try
		{
			// ArgumentList hands each argument over as-is, so a path with spaces reaches open as
			// one argument.
			ProcessStartInfo psi = new(program) { UseShellExecute = false, CreateNoWindow = true };
			foreach (string argument in arguments) psi.ArgumentList.Add(argument);
			using Process? process = Process.Start(psi);
			// Does not wait for the program to finish, so its exit code is never checked.
			return process != null;
		}
		catch (Exception e) { _log("[mac  ] could not run " + Path.GetFileName(program) + ": " + e.Message); return false; }
	}
}
