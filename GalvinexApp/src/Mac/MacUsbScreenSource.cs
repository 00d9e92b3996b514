/*
 * Takes the iPhone's screen over the USB cable. CoreMediaIO is told to show screen-capture devices,
 * which makes a phone on the cable appear to AVFoundation as a muxed capture device; a capture
 * session reads it, and its video output hands every frame, as BGRA, to the FrameStore. When the
 * phone's sound is wanted, an audio preview output plays it through the Mac. All session work runs
 * on one serial dispatch queue and the frames arrive on another; a two-second timer looks for a
 * phone that came or went, or for access given after it was refused. The window marks the
 * "picture" part around Start and each opening; the sound is marked here, under "sound", at every
 * opening, from adding its output until the session runs.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Galvinex.Core.App;
using Galvinex.Core.Screen;

namespace Galvinex.App.Mac;

/// <summary>
/// The phone's screen, and its sound, from the cable: CoreMediaIO and AVFoundation through the
/// Objective-C runtime.
/// </summary>
internal sealed class MacUsbScreenSource : IScreenSource
{
	private const string CoreMediaIO = "/System/Library/Frameworks/CoreMediaIO.framework/CoreMediaIO";
	private const string CoreMedia = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
	private const string CoreVideo = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
	private const string LibSystem = "/usr/lib/libSystem.B.dylib";

	public const string SoundPart = "sound";

	// CoreMediaIO: the system object's 'yes ' property, in the global scope of the main element.
	private const uint SystemObject = 1;
	private const uint AllowScreenCapture = 0x79657320;
	private const uint ScopeGlobal = 0x676C6F62;
	// AVAuthorizationStatus
	private const nint NotDetermined = 0, Authorized = 3;
	private const uint Bgra = 0x42475241;
	private const ulong ReadOnly = 1;

	[StructLayout(LayoutKind.Sequential)]
	private struct PropertyAddress { public uint Selector, Scope, Element; }

	[DllImport(CoreMediaIO)] private static extern unsafe int CMIOObjectSetPropertyData(uint objectId, PropertyAddress* address, uint qualifierSize, nint qualifier, uint dataSize, void* data);
	[DllImport(CoreMedia)] private static extern nint CMSampleBufferGetImageBuffer(nint sampleBuffer);
	[DllImport(CoreVideo)] private static extern int CVPixelBufferLockBaseAddress(nint pixelBuffer, ulong flags);
	[DllImport(CoreVideo)] private static extern int CVPixelBufferUnlockBaseAddress(nint pixelBuffer, ulong flags);
	[DllImport(CoreVideo)] private static extern nint CVPixelBufferGetBaseAddress(nint pixelBuffer);
	[DllImport(CoreVideo)] private static extern nint CVPixelBufferGetWidth(nint pixelBuffer);
	[DllImport(CoreVideo)] private static extern nint CVPixelBufferGetHeight(nint pixelBuffer);
	[DllImport(CoreVideo)] private static extern nint CVPixelBufferGetBytesPerRow(nint pixelBuffer);

	private readonly FrameStore _frames;
	private readonly CrashGuard _guard;
	private readonly bool _phoneSound;

	/// The frame callback and the permission answer find the instance here, as MacBlePeripheral's do.
	private static MacUsbScreenSource? _current;
	/// The block handed to requestAccessForMediaType:completionHandler:, made once and kept.
	private static nint _permissionBlock;

	private nint _queue;        // every session call happens on it
	private nint _frameQueue;   // the video output delivers frames on it
	private nint _session;
	private nint _delegate;
	private nint _device;
	private Timer? _watch;
	private volatile bool _disposed;
	private volatile bool _asking;

	private volatile ScreenState _state = ScreenState.Idle;
	private volatile string? _deviceName;
	private volatile string? _problem;

	public MacUsbScreenSource(FrameStore frames, CrashGuard guard, bool phoneSound)
	{
		_frames = frames;
		_guard = guard;
		_phoneSound = phoneSound;
	}

	public ScreenState State => _state;
	public string DeviceName => _deviceName ?? "iPhone";
	public string? Problem => _problem;

	public event Action<string>? Log;

	private void Say(string line) => Log?.Invoke("[usb  ] " + line);

	public void Start()
	{
		if (_queue is not 0) return;
		if (!ObjC.LoadFramework("AVFoundation") || !ObjC.LoadFramework("CoreMediaIO"))
			throw new InvalidOperationException("AVFoundation or CoreMediaIO is missing");
		_current = this;
		_queue = Gcd.Queue("galvinex.picture");
		_frameQueue = Gcd.Queue("galvinex.frames");
		AllowScreenCaptureDevices();
		Gcd.Async(_queue, Open);
		// A phone plugged in or out later is found by this look every two seconds.
		_watch = new Timer(_ => { if (!_disposed) Gcd.Async(_queue, Watch); }, null, 2000, 2000);
	}

	public void Restart()
	{
		if (_queue is 0 || _disposed) return;
		Say("opening the picture again");
		Gcd.Async(_queue, () => { Close(); Open(); });
	}

	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		_watch?.Dispose();
		if (_queue is not 0) Gcd.Sync(_queue, Close);
		if (ReferenceEquals(_current, this)) _current = null;
	}

	/// Without this, a phone on the cable does not show up as a capture device at all.
	private unsafe void AllowScreenCaptureDevices()
	{
		var address = new PropertyAddress { Selector = AllowScreenCapture, Scope = ScopeGlobal, Element = 0 };
		uint allow = 1;
		int status = CMIOObjectSetPropertyData(SystemObject, &address, 0, 0, sizeof(uint), &allow);
		if (status != 0) Say($"CoreMediaIO did not allow screen-capture devices (status {status})");
	}

	/// Runs on _queue: permission, the phone, then the session.
	private void Open()
	{
		if (_disposed || _session is not 0) return;
		nint video = ObjC.Constant("AVFoundation", "AVMediaTypeVideo", "vide");
		nint status = ObjC.Send(ObjC.Class("AVCaptureDevice"), ObjC.Sel("authorizationStatusForMediaType:"), video);
		if (status == NotDetermined)
		{
			// The answer comes to the block, which opens again; until then nothing is asked twice.
			if (_asking) return;
			_asking = true;
			Say("asking for permission to record the phone's screen");
			ObjC.SendVoid(ObjC.Class("AVCaptureDevice"), ObjC.Sel("requestAccessForMediaType:completionHandler:"), video, PermissionBlock());
			return;
		}
		if (status != Authorized)
		{
			Set(ScreenState.NotAllowed, "macOS does not allow this program to record from the camera devices");
			return;
		}

		nint device = FindPhone();
		if (device is 0) { Set(ScreenState.NoDevice, null); return; }
		_deviceName = ObjC.Text(ObjC.Send(device, ObjC.Sel("localizedName"))) ?? "iPhone";
		Set(ScreenState.Opening, null);
		Say("opening " + _deviceName);

		nint error = 0;
		nint input;
		unsafe { input = ObjC.Send(ObjC.Class("AVCaptureDeviceInput"), ObjC.Sel("deviceInputWithDevice:error:"), device, (nint)(&error)); }
		if (input is 0) { Set(ScreenState.Failed, "the phone's screen could not be opened: " + ObjC.ErrorText(error)); return; }

		nint session = ObjC.New(ObjC.Class("AVCaptureSession"));
		if (ObjC.SendBool(session, ObjC.Sel("canAddInput:"), input) is 0)
		{
			ObjC.CFRelease(session);
			Set(ScreenState.Failed, "the capture session does not take the phone's screen");
			return;
		}
		ObjC.SendVoid(session, ObjC.Sel("addInput:"), input);

		nint output = ObjC.New(ObjC.Class("AVCaptureVideoDataOutput"));
		// BGRA is what the FrameStore keeps.
		ObjC.SendVoid(output, ObjC.Sel("setVideoSettings:"), ObjC.Dictionary(
			(ObjC.Constant("CoreVideo", "kCVPixelBufferPixelFormatTypeKey", "PixelFormatType"),
			 ObjC.Send(ObjC.Class("NSNumber"), ObjC.Sel("numberWithUnsignedInt:"), (nint)Bgra))));
		ObjC.SendVoid(output, ObjC.Sel("setAlwaysDiscardsLateVideoFrames:"), 1);
		if (_delegate is 0) _delegate = ObjC.New(DelegateClass());
		ObjC.SendVoid(output, ObjC.Sel("setSampleBufferDelegate:queue:"), _delegate, _frameQueue);
		bool added = ObjC.SendBool(session, ObjC.Sel("canAddOutput:"), output) is not 0;
		if (added) ObjC.SendVoid(session, ObjC.Sel("addOutput:"), output);
		ObjC.CFRelease(output);   // the session holds it now if it was added; else it goes here
		if (!added)
		{
			ObjC.CFRelease(session);
			Set(ScreenState.Failed, "the capture session does not take a video output");
			return;
		}

		bool sound = _phoneSound && AddSound(session);
		_session = session;
		_device = ObjC.CFRetain(device);
		// Blocks until the session runs; the first frame makes the state Live.
		ObjC.SendVoid(session, ObjC.Sel("startRunning"));
		if (sound) _guard.Leave(SoundPart);
		if (ObjC.SendBool(session, ObjC.Sel("isRunning")) is 0)
		{
			Close();
			Set(ScreenState.Failed, "the capture session did not start");
		}
	}

	/// <summary>
	/// The phone's sound through the Mac's speakers. Guarded: a run that once ended here starts
	/// without sound until the part is forgiven.
	/// </summary>
	private bool AddSound(nint session)
	{
		if (_guard.Tripped(SoundPart)) { Say("the phone's sound stays off: the program once ended while opening it"); return false; }
		_guard.Enter(SoundPart);
		nint audio = ObjC.New(ObjC.Class("AVCaptureAudioPreviewOutput"));
		bool added = audio is not 0 && ObjC.SendBool(session, ObjC.Sel("canAddOutput:"), audio) is not 0;
		if (added)
		{
			ObjC.SendVoid(audio, ObjC.Sel("setVolume:"), 1f);
			ObjC.SendVoid(session, ObjC.Sel("addOutput:"), audio);
			Say("the phone's sound plays through this Mac");
		}
		else Say("the phone's sound cannot be played here");
		if (audio is not 0) ObjC.CFRelease(audio);
		if (!added) _guard.Leave(SoundPart);
		return added;
	}

	/// The first muxed capture device that is an iOS device's screen.
	private static nint FindPhone()
	{
		nint muxed = ObjC.Constant("AVFoundation", "AVMediaTypeMuxed", "muxx");
		nint devices = ObjC.Send(ObjC.Class("AVCaptureDevice"), ObjC.Sel("devicesWithMediaType:"), muxed);
		for (int i = 0; i < ObjC.Count(devices); i++)
		{
			nint device = ObjC.At(devices, i);
			string? model = ObjC.Text(ObjC.Send(device, ObjC.Sel("modelID")));
			if (model is not null && model.Contains("iOS", StringComparison.OrdinalIgnoreCase)) return device;
		}
		return 0;
	}

	/// <summary>
	/// Runs on _queue every two seconds: a phone that came, or access given after a refusal, is
	/// opened; one that went is closed.
	/// </summary>
	private void Watch()
	{
		if (_disposed) return;
		if (_session is 0)
		{
			if (_state is ScreenState.NoDevice or ScreenState.NotAllowed) Open();
			return;
		}
		if (ObjC.SendBool(_device, ObjC.Sel("isConnected")) is 0)
		{
			Say("the phone has gone from the cable");
			Close();
			Set(ScreenState.NoDevice, null);
		}
		else if (ObjC.SendBool(_session, ObjC.Sel("isRunning")) is 0)
		{
			Close();
			Set(ScreenState.Failed, "the capture session stopped");
		}
	}

	/// Runs on _queue: stops the session and lets it and the device go.
	private void Close()
	{
		if (_session is 0) return;
		ObjC.SendVoid(_session, ObjC.Sel("stopRunning"));
		ObjC.CFRelease(_session);
		_session = 0;
		if (_device is not 0) ObjC.CFRelease(_device);
		_device = 0;
		_frames.Clear();
		Say("the picture is closed");
	}

	private void Set(ScreenState state, string? problem)
	{
		if (_state == state && _problem == problem) return;
		_state = state;
		_problem = problem;
		Say("picture: " + state + (problem is null ? "" : " (" + problem + ")"));
	}

	private static unsafe nint DelegateClass() => ObjC.MakeClass("GalvinexVideoDelegate", "AVCaptureVideoDataOutputSampleBufferDelegate",
		[
			("captureOutput:didOutputSampleBuffer:fromConnection:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&DidOutputFrame, "v@:@^{opaqueCMSampleBuffer=}@"),
		]);

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
	private static void DidOutputFrame(nint self, nint sel, nint output, nint sampleBuffer, nint connection)
	{
		var me = _current;
		if (me is null || me._disposed) return;
		try
		{
			nint pixels = CMSampleBufferGetImageBuffer(sampleBuffer);
			if (pixels is 0 || CVPixelBufferLockBaseAddress(pixels, ReadOnly) != 0) return;
			try
			{
				me._frames.Put(CVPixelBufferGetBaseAddress(pixels), (int)CVPixelBufferGetWidth(pixels),
					(int)CVPixelBufferGetHeight(pixels), (int)CVPixelBufferGetBytesPerRow(pixels));
			}
			finally { CVPixelBufferUnlockBaseAddress(pixels, ReadOnly); }
			if (me._state is ScreenState.Opening) me.Set(ScreenState.Live, null);
		}
		catch (Exception ex) { Guarded.Report("picture frame", ex); }
	}

	/// <summary>
	/// A global block (it captures nothing) whose invoke takes the BOOL answer: the isa of a
	/// global block, its flags, the function and a descriptor that gives its size.
	/// </summary>
	private static unsafe nint PermissionBlock()
	{
		if (_permissionBlock is not 0) return _permissionBlock;
		if (!NativeLibrary.TryGetExport(NativeLibrary.Load(LibSystem), "_NSConcreteGlobalBlock", out nint isa))
			throw new InvalidOperationException("the blocks runtime is missing");
		nint* descriptor = (nint*)NativeMemory.AllocZeroed(2, (nuint)sizeof(nint));
		descriptor[1] = 4 * sizeof(nint);
		nint* block = (nint*)NativeMemory.AllocZeroed(4, (nuint)sizeof(nint));
		block[0] = isa;
		block[1] = 1 << 28;      // BLOCK_IS_GLOBAL in the flags; the reserved half stays 0
		block[2] = (nint)(delegate* unmanaged[Cdecl]<nint, byte, void>)&PermissionAnswered;
		block[3] = (nint)descriptor;
		return _permissionBlock = (nint)block;
	}

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
	private static void PermissionAnswered(nint block, byte granted)
	{
		var me = _current;
		if (me is null || me._disposed) return;
		try
		{
			me.Say(granted is not 0 ? "permission given" : "permission refused");
			me._asking = false;
			Gcd.Async(me._queue, me.Open);
		}
		catch (Exception ex) { Guarded.Report("camera permission", ex); }
	}
}
