/*
 * Reaches the Objective-C runtime and CoreFoundation for the Mac classes. objc_msgSend is bound once
 * for each argument and return form that a caller uses; the Send… methods pick the form by name.
 * Strings, arrays, data and dictionaries are made as autoreleased Foundation objects, so they live
 * until the autorelease pool of the callback or dispatch queue that made them is drained.
 * MakeClass registers a runtime class with the given protocol and method implementations, once
 * per name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Galvinex.App.Mac;

/// <summary>The Objective-C runtime, with the few Foundation objects the Mac classes pass around.</summary>
internal static class ObjC
{
	private const string Objc = "/usr/lib/libobjc.A.dylib";
	private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
	private const string Foundation = "/System/Library/Frameworks/Foundation.framework/Foundation";

	/// <summary>CBManagerState, as the managers' state property gives it.</summary>
	public static class CbState
	{
		public const nint Unknown = 0;
		public const nint Resetting = 1;
		public const nint Unsupported = 2;
		public const nint Unauthorized = 3;
		public const nint PoweredOff = 4;
		public const nint PoweredOn = 5;
	}

	[DllImport(Objc)] private static extern nint objc_getClass(string name);
	[DllImport(Objc)] private static extern nint sel_registerName(string name);
	[DllImport(Objc)] private static extern nint objc_getProtocol(string name);
	[DllImport(Objc)] private static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);
	[DllImport(Objc)] private static extern void objc_registerClassPair(nint cls);
	[DllImport(Objc)] private static extern byte class_addProtocol(nint cls, nint protocol);
	[DllImport(Objc)] private static extern byte class_addMethod(nint cls, nint sel, nint imp, string types);
	[DllImport(Objc)] public static extern nint objc_autoreleasePoolPush();
	[DllImport(Objc)] public static extern void objc_autoreleasePoolPop(nint pool);

	// One binding of objc_msgSend per signature in use.
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint receiver, nint sel);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint receiver, nint sel, nint a);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint receiver, nint sel, nint a, nint b);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint receiver, nint sel, nint a, nint b, nint c);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint MsgBool(nint receiver, nint sel, nint a, byte b);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint MsgCharacteristic(nint receiver, nint sel, nint type, nuint properties, nint value, nuint permissions);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint MsgUtf8(nint receiver, nint sel, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nuint MsgUInt(nint receiver, nint sel);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern byte MsgByte(nint receiver, nint sel);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern byte MsgByte(nint receiver, nint sel, nint a);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern byte MsgByte(nint receiver, nint sel, nint a, nint b, nint c);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern void MsgVoid(nint receiver, nint sel);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern void MsgVoid(nint receiver, nint sel, nint a);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern void MsgVoid(nint receiver, nint sel, nint a, nint b);
	[DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern void MsgFloat(nint receiver, nint sel, float a);

	[DllImport(CoreFoundation)] public static extern nint CFRetain(nint value);
	[DllImport(CoreFoundation)] public static extern void CFRelease(nint value);
	[DllImport(Foundation)] private static extern void NSSetUncaughtExceptionHandler(nint handler);

	/// Selectors are registered once each; the runtime gives the same value for the same name anyway.
	private static readonly Dictionary<string, nint> Selectors = new();
	private static Action<string>? _exceptionLog;

	public static nint Sel(string name)
	{
		lock (Selectors)
		{
			if (!Selectors.TryGetValue(name, out nint sel)) Selectors[name] = sel = sel_registerName(name);
			return sel;
		}
	}

	/// A class that has to be there; a missing one is an error.
	public static nint Class(string name)
	{
		nint cls = TryClass(name);
		return cls is not 0 ? cls : throw new InvalidOperationException("the Objective-C class " + name + " is missing");
	}

	/// 0 when this macOS has no such class.
	public static nint TryClass(string name) => objc_getClass(name);

	public static nint Alloc(string className) => Msg(Class(className), Sel("alloc"));
	public static nint New(nint cls) => Msg(cls, Sel("new"));

	public static nint Send(nint receiver, nint sel) => Msg(receiver, sel);
	public static nint Send(nint receiver, nint sel, nint a) => Msg(receiver, sel, a);
	public static nint Send(nint receiver, nint sel, nint a, nint b) => Msg(receiver, sel, a, b);
	public static nint SendWithBool(nint receiver, nint sel, nint a, byte flag) => MsgBool(receiver, sel, a, flag);
	public static nint SendCharacteristic(nint receiver, nint sel, nint type, nuint properties, nint value, nuint permissions) =>
		MsgCharacteristic(receiver, sel, type, properties, value, permissions);
	/// NSInteger answers, such as a manager's state.
	public static nint SendInt(nint receiver, nint sel) => Msg(receiver, sel);
	public static nuint SendUInt(nint receiver, nint sel) => MsgUInt(receiver, sel);
	/// A BOOL answer: 0 is NO, anything else YES.
	public static byte SendBool(nint receiver, nint sel) => MsgByte(receiver, sel);
	public static byte SendBool(nint receiver, nint sel, nint a) => MsgByte(receiver, sel, a);
	public static byte SendBool(nint receiver, nint sel, nint a, nint b, nint c) => MsgByte(receiver, sel, a, b, c);
	public static void SendVoid(nint receiver, nint sel) => MsgVoid(receiver, sel);
	public static void SendVoid(nint receiver, nint sel, nint a) => MsgVoid(receiver, sel, a);
	public static void SendVoid(nint receiver, nint sel, nint a, nint b) => MsgVoid(receiver, sel, a, b);
	/// A float argument travels in a floating-point register, so it has its own form.
	public static void SendVoid(nint receiver, nint sel, float a) => MsgFloat(receiver, sel, a);
	/// An object and an NSInteger result code, such as respondToRequest:withResult:.
	public static void SendVoidResult(nint receiver, nint sel, nint a, nint result) => MsgVoid(receiver, sel, a, result);

	public static bool RespondsTo(nint receiver, string selector) =>
		receiver is not 0 && MsgByte(receiver, Sel("respondsToSelector:"), Sel(selector)) is not 0;

	/// An autoreleased NSString.
	public static nint String(string text) => MsgUtf8(Class("NSString"), Sel("stringWithUTF8String:"), text);

	/// The text of an NSString, or null for nil.
	public static string? Text(nint text)
	{
		if (text is 0) return null;
		nint utf8 = Msg(text, Sel("UTF8String"));
		return utf8 is 0 ? null : Marshal.PtrToStringUTF8(utf8);
	}

	/// An autoreleased NSArray of the objects, which it retains.
	public static unsafe nint Array(params nint[] items)
	{
		fixed (nint* first = items)
			return Msg(Class("NSArray"), Sel("arrayWithObjects:count:"), (nint)first, items.Length);
	}

	/// The length of an NSArray; nil counts as empty.
	public static int Count(nint array) => array is 0 ? 0 : (int)MsgUInt(array, Sel("count"));

	public static nint At(nint array, int index) => Msg(array, Sel("objectAtIndex:"), index);

	/// An autoreleased NSData holding a copy of the bytes.
	public static unsafe nint Data(ReadOnlySpan<byte> bytes)
	{
		fixed (byte* first = bytes)
			return Msg(Class("NSData"), Sel("dataWithBytes:length:"), (nint)first, bytes.Length);
	}

	/// A copy of an NSData's bytes; nil gives none.
	public static byte[] Bytes(nint data)
	{
		if (data is 0) return [];
		int length = (int)MsgUInt(data, Sel("length"));
		byte[] copy = new byte[length];
		if (length > 0) Marshal.Copy(Msg(data, Sel("bytes")), copy, 0, length);
		return copy;
	}

	/// An autoreleased NSDictionary of the pairs.
	public static unsafe nint Dictionary(params (nint Key, nint Value)[] pairs)
	{
		nint[] keys = new nint[pairs.Length], values = new nint[pairs.Length];
		for (int i = 0; i < pairs.Length; i++) (keys[i], values[i]) = pairs[i];
		fixed (nint* k = keys, v = values)
			return Msg(Class("NSDictionary"), Sel("dictionaryWithObjects:forKeys:count:"), (nint)v, (nint)k, pairs.Length);
	}

	/// <summary>
	/// The NSString constant a framework exports under the symbol; where the framework does not
	/// export it, the string the constant is known to hold.
	/// </summary>
	public static nint Constant(string framework, string symbol, string value)
	{
		if (NativeLibrary.TryLoad(FrameworkPath(framework), out nint lib) && NativeLibrary.TryGetExport(lib, symbol, out nint address))
		{
			nint constant = Marshal.ReadIntPtr(address);
			if (constant is not 0) return constant;
		}
		return String(value);
	}

	/// The error's own description, for the log.
	public static string ErrorText(nint error)
	{
		if (error is 0) return "no error";
		return Text(Msg(error, Sel("localizedDescription"))) ?? "an error without a description";
	}

	public static bool LoadFramework(string name) => NativeLibrary.TryLoad(FrameworkPath(name), out _);

	/// A value of the program's Info.plist as text, or null when there is no such key (or no bundle).
	public static string? InfoPlistValue(string key)
	{
		nint bundle = Msg(Class("NSBundle"), Sel("mainBundle"));
		if (bundle is 0) return null;
		nint value = Msg(bundle, Sel("objectForInfoDictionaryKey:"), String(key));
		return value is 0 ? null : Text(Msg(value, Sel("description")));
	}

	/// <summary>
	/// A subclass of NSObject that adopts the protocol and answers the selectors with the given
	/// implementations; made once per name, and given back as it is after that.
	/// </summary>
	public static nint MakeClass(string name, string protocol, (string Selector, nint Implementation, string Types)[] methods)
	{
		nint cls = objc_getClass(name);
		if (cls is not 0) return cls;
		cls = objc_allocateClassPair(Class("NSObject"), name, 0);
		if (cls is 0) throw new InvalidOperationException("the class " + name + " could not be made");
		// A protocol that the runtime has not loaded yet is left out; the methods answer by selector anyway.
		nint adopted = objc_getProtocol(protocol);
		if (adopted is not 0) class_addProtocol(cls, adopted);
		foreach (var (selector, implementation, types) in methods)
			if (class_addMethod(cls, Sel(selector), implementation, types) is 0)
				throw new InvalidOperationException("the method " + selector + " could not be added to " + name);
		objc_registerClassPair(cls);
		return cls;
	}

	/// An Objective-C exception that nothing catches is written to the log before the program ends.
	public static unsafe void LogUncaughtExceptions(Action<string> log)
	{
		_exceptionLog = log;
		NSSetUncaughtExceptionHandler((nint)(delegate* unmanaged[Cdecl]<nint, void>)&OnUncaughtException);
	}

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
	private static void OnUncaughtException(nint exception)
	{
		try
		{
			string name = Text(Msg(exception, Sel("name"))) ?? "?";
			string reason = Text(Msg(exception, Sel("reason"))) ?? "";
			_exceptionLog?.Invoke("[mac  ] Objective-C exception " + name + ": " + reason);
		}
		catch (Exception) { }   // nothing may cross back into the runtime, which ends the program next
	}

	private static string FrameworkPath(string name) => $"/System/Library/Frameworks/{name}.framework/{name}";
}
