/*
 * Turns the Mac into a Bluetooth LE input device and calls a known phone back when nobody listens.
 * The program publishes a GATT table through CBPeripheralManager, adds its services one at a time,
 * then advertises, and pushes keyboard, mouse, absolute-pointer and consumer reports to the phones
 * subscribed to them. A one-second timer runs a tick that creates a CBCentralManager and
 * reconnects to phones macOS still knows, with a growing pause between calls. All CoreBluetooth
 * work, including every delegate callback, runs on one serial dispatch queue, so the dictionaries,
 * counters and flags are changed only there. Callbacks reach the instance through the static
 * _current.
 */
using System.Runtime.InteropServices;
using Galvinex.Core.Hid;
using Galvinex.Core;

namespace Galvinex.App.Mac;

/// <summary>
/// Bluetooth mode under macOS: a keyboard, a mouse, a graphic tablet, consumer keys
/// and a battery level service running from the user's account, through CoreBluetooth
/// peripheral role.  No root, no kext, and nothing on the phone to install.
/// </summary>
internal sealed partial class MacBlePeripheral : ICallsBack, IHidPeripheral, IDisposable
{
    /// <summary>
    /// Name of the Guard section that is entered around a call-back attempt and checked with
    /// Tripped before the CBCentralManager is made.
    /// </summary>
    public const string CallBackPart = "reconnect";

    /// <summary>One call must be answered within this long, or it is given up.</summary>
    private const int TryForMs = 20_000;

    /// <summary>After the radio comes up, a phone gets this long to come by itself before it is called.</summary>
    private const int LetThePhoneComeFirstMs = 5000;

    //
    // Reconnecting.  macOS keeps the phone's keys, so the Mac can call a phone that
    // was connected before, without the phone doing anything, whenever nothing
    // listens to the reports.
    //
    // retrievePeripheralsWithIdentifiers gives the peripherals macOS still knows by
    // the ids remembered from earlier connections, and connectPeripheral calls them.
    //
    // A call the phone has not answered is given up after 20 seconds; the pause before
    // a new attempt lengthens as the tries pass, so that a call that cannot get through
    // is not repeated forever.  The call runs inside a Guard section, so that a program
    // that once ended while calling does not call again.
    //
    private readonly CallBackChoices? _callBack;
    /// <summary>
    /// Fires every second once the radio state is being watched; each tick is posted onto _queue,
    /// so every field below is touched only on that queue.
    /// </summary>
    private System.Threading.Timer? _callBackTimer;
    /// <summary>
    /// CBCentralManager used only for calling back; it stays 0 until the first tick that finds a
    /// known phone and no listener.
    /// </summary>
    private nint _central;
    private nint _centralDelegate;
    /// <summary>
    /// Number of calls in the current run. It starts over at 0 when a phone listens or
    /// CallBackAgain runs, and it is set to PausesMs.Length + 1 to stop the calls.
    /// </summary>
    private int _tries;
    /// <summary>
    /// TickCount64 when the current call started, or when the called phone answered; it is measured
    /// against TryForMs.
    /// </summary>
    private long _trySince;
    private long _nextTryAt;
    private bool _trying;
    /// <summary>
    /// Set when the CBCentralManager could not be made; it stops every later tick for the life of
    /// this object.
    /// </summary>
    private bool _callBackOff;
    /// <summary>
    /// True while this object holds the Guard section open; SettleCallBackMark clears it and leaves
    /// the section exactly once.
    /// </summary>
    private bool _callBackMark;
    private bool _gaveUpSaid;
    private bool _unknownSaid;
    private bool _trippedSaid;
    /// <summary>
    /// Peripherals being called, keyed by their identifier string, each held with CFRetain until
    /// HangUp or OnCallEnded releases it.
    /// </summary>
    private readonly Dictionary<string, nint> _called = new(StringComparer.OrdinalIgnoreCase);
    private static readonly int[] PausesMs = [2000, 6000, 12000, 20000, 30000];

    /// <summary>
    /// Only this constructor turns calling back on; with the one-argument constructor _callBack
    /// stays null and every call-back method returns at once.
    /// </summary>
    public MacBlePeripheral(string name, CallBackChoices callBack) : this(name) =>
        _callBack = callBack;

    /// <summary>
    /// True when at least one phone is subscribed to any of the four input report characteristics;
    /// the counts come from Recount.
    /// </summary>
    private bool Listened => _keyboard + _mouse + _absolute + _consumer > 0;

    /// <summary>
    /// Starts the one-second timer once; a second call, or a missing _callBack, does nothing.
    /// </summary>
    private void StartCallingBack()
    {
        if (_callBack is null || _callBackTimer is not null) return;
        // The first call is held back LetThePhoneComeFirstMs, so a phone that reconnects by itself
        // gets there first.
        _nextTryAt = Environment.TickCount64 + LetThePhoneComeFirstMs;
        // The first tick comes one second after this and then once a second; the callback only
        // posts work and never touches the fields itself.
        _callBackTimer = new System.Threading.Timer(_ =>
        {
            // After Dispose, or before the queue exists, the tick is dropped instead of posted.
            if (_disposed || _queue == IntPtr.Zero) return;
            try { Gcd.Async(_queue, CallBackTick); } catch (Exception ex) { Guarded.Report("call back", ex); }
        }, null, 1000, 1000);
    }

    /// <summary>Try again sooner: the count of tries starts over.</summary>
    public void CallBackAgain()
    {
        // The reset is posted onto _queue rather than done here, because the fields it changes
        // belong to that queue.
        if (_callBack is null || _disposed || _queue == IntPtr.Zero) return;
        Gcd.Async(_queue, () =>
        {
            // While a call is in flight it is left to finish; with no tries made there is nothing
            // to reset.
            if (_trying || _tries == 0) return;
            _tries = 0;
            _nextTryAt = 0;
            _gaveUpSaid = false;
        });
    }

    /// <summary>
    /// Runs every second, on the Bluetooth queue.  While nothing listens to the
    /// reports, a known phone is called back.
    /// </summary>
    private void CallBackTick()
    {
        // Calls are made only after the services are published and the radio is on, so a returning
        // phone finds the full table.
        if (_disposed || _callBackOff || _callBack is null || !_published
            || _radio != RadioState.Ready) return;
        long now = Environment.TickCount64;

        // A listening phone resets the run whether it came by itself or through a call; the next
        // call waits LetThePhoneComeFirstMs after it leaves.
        if (Listened)
        {
            // The phone is back, however it got here; the next time it is wanted, try again soon.
            _tries = 0;
            _trying = false;
            _gaveUpSaid = false;
            _nextTryAt = now + LetThePhoneComeFirstMs;
            SettleCallBackMark();
            return;
        }

        if (_trying)
        {
            // A call in flight gets TryForMs (20 s) from _trySince; CentralDidConnect moves
            // _trySince forward, so an answered call gets 20 s more to subscribe.
            if (now - _trySince < TryForMs) return;
            // The call was not answered in time.
            Say("the phone did not answer the call");
            HangUp(cancel: true);            // if the phone is there, this ends its call too
            _trying = false;
            SettleCallBackMark();            // the lock is not held between two tries
            PauseBeforeNextTry(now);
            return;
        }

        // Example: after the fifth unanswered call the pause is 30 s; the sixth call sets no
        // pause, so _tries is 6 (> 5) on the next tick and this stops the calls until
        // CallBackAgain or a listener resets _tries.
        if (_tries > PausesMs.Length) { if (!_gaveUpSaid) { _gaveUpSaid = true; Say($"the phone was called {_tries} times and did not come; waiting for the owner or the cable"); } return; }
        if (now < _nextTryAt) return;

        // Ids stored by RememberPhone when a phone first subscribed to an input report.
        var known = _callBack.KnownPhones();
        if (known.Count == 0) return;   // no phone has been seen yet; there is no address to call

        // The first eligible tick only creates the manager; the radio state has to reach the
        // delegate before retrievePeripheralsWithIdentifiers can be used.
        if (_central is 0)
        {
            // The CBCentralManager is made on the first call, inside the Guard section:
            // a program that once ended while calling does not call again.  The call
            // itself comes on a later tick, once the radio says it is on.
            if (_callBack!.Guard.Tripped(CallBackPart))
            {
                if (!_trippedSaid) Say("the phone is not called back: the program once ended while doing it");
                _trippedSaid = true;
                return;
            }
            // Clearing the flag lets the message be said again if the section later trips once
            // more.
            _trippedSaid = false;
            // _callBackMark is set to true here and before each later try, below.
            _callBack.Guard.Enter(CallBackPart);   // left again when the call is settled
            _callBackMark = true;
            Say("making CBCentralManager, to call a known phone back");
            // The delegate object outlives this method; _centralDelegate keeps it, and the manager
            // is given it as its delegate.
            _centralDelegate = ObjC.New(CentralDelegateClass());
            // Made on our own queue, like the peripheral manager.
            _central = ObjC.Send(ObjC.Alloc("CBCentralManager"), ObjC.Sel("initWithDelegate:queue:"),
                                 _centralDelegate, _queue);
            // With no manager, _callBackOff stops every later tick, and the Guard section is left
            // at once because no call will follow.
            if (_central is 0) { _callBackOff = true; SettleCallBackMark(); Say("CBCentralManager was not made; the phone will not be called back"); }
            return;                          // the radio's reply arrives to the delegate, below
        }
        // Until the central reports PoweredOn the tick waits; the state callback also hangs up any
        // calls in hand when the state drops.
        if (ObjC.SendInt(_central, ObjC.Sel("state")) != ObjC.CbState.PoweredOn) return;   // the delegate tells us
        // A try after a settled one enters the Guard section again; it is left when this try is settled.
        if (!_callBackMark) { _callBack.Guard.Enter(CallBackPart); _callBackMark = true; }
        // The known phones, as NSUUIDs.
        var uuids = new List<nint>();
        // Ids that NSUUID cannot parse give 0 and are skipped, so one bad stored id does not stop
        // the others.
        foreach (string id in known)
        {
            nint uuid = ObjC.Send(ObjC.Alloc("NSUUID"),
                                  ObjC.Sel("initWithUUIDString:"), ObjC.String(id));
            if (uuid is not 0) uuids.Add(uuid);
        }
        // retrievePeripheralsWithIdentifiers gives the peripherals macOS still knows by these ids.
        nint found = uuids.Count == 0 ? 0
                   : ObjC.Send(_central, ObjC.Sel("retrievePeripheralsWithIdentifiers:"), ObjC.Array(uuids.ToArray()));
        // Each NSUUID came from alloc/init and is owned here; after the array is built, that
        // ownership is handed back.
        foreach (nint u in uuids) ObjC.CFRelease(u);   // the array retains them itself
        // A found value of 0 (no valid ids) counts as an empty result here.
        int count = ObjC.Count(found);
        // An empty answer means macOS no longer holds any of these phones, so repeated calls
        // cannot succeed.
        if (count == 0)
        {
            // Said once; the calls stop until a phone listens again.
            if (!_unknownSaid)
            {
                _unknownSaid = true;
                Say("macOS no longer knows the phone that was connected before; it has to be connected from the phone");
            }
            _tries = PausesMs.Length + 1;
            _gaveUpSaid = true;
            SettleCallBackMark();
            return;
        }
        // One try covers every peripheral found; all of them are called together and share one
        // deadline.
        _tries++;
        _trying = true;
        _trySince = now;
        for (int i = 0; i < count; i++)
        {
            nint p = ObjC.At(found, i);
            string id = CentralId(p);
            // A peripheral already held from an earlier try keeps its first retain, so it is
            // retained once per id, not once per try.
            if (!_called.ContainsKey(id)) _called[id] = ObjC.CFRetain(p);
            Say($"calling the known phone ({ShortId(id)}), try {_tries}");
            // No options are passed; the result comes back through CentralDidConnect,
            // CentralDidFail or CentralDidDisconnect.
            ObjC.SendVoid(_central, ObjC.Sel("connectPeripheral:options:"), _called[id], 0);
        }
    }

    /// <summary>A pause after a call is given up: two seconds first, then longer, to thirty; after the last one, no more calls.</summary>
    private void PauseBeforeNextTry(long now)
    {
        // Example: _tries 1 gives 2000 ms, _tries 3 gives 12000 ms, _tries 5 gives 30000 ms;
        // Math.Max guards the index if _tries is 0.
        if (_tries <= PausesMs.Length) _nextTryAt = now + PausesMs[Math.Max(0, _tries - 1)];
    }

    /// <summary>Leave the Guard section of a call once it is settled.</summary>
    private void SettleCallBackMark()
    {
        // The mark makes this idempotent; every path that ends a call calls this, and only the
        // first call leaves the section.
        if (!_callBackMark) return;
        _callBackMark = false;
        _callBack?.Guard.Leave(CallBackPart);
    }

    /// <summary>Close every call made from this Central, and let the held peripherals go.</summary>
    private void HangUp(bool cancel)
    {
        // Every held peripheral is released whether or not it is cancelled, so nothing in _called
        // is kept after this.
        foreach (nint p in _called.Values)
        {
            // Without cancel, connections are released but left open; the state callback uses this
            // when the central is no longer powered on.
            if (cancel && _central is not 0) ObjC.SendVoid(_central, ObjC.Sel("cancelPeripheralConnection:"), p);
            ObjC.CFRelease(p);
        }
        _called.Clear();
    }

    private void StopCallingBack()
    {
        // The timer is stopped first so no new tick is posted while the central is being taken
        // down.
        _callBackTimer?.Dispose();
        _callBackTimer = null;
        if (_central is 0) return;
        // The delegate is detached so no more central callbacks reach this object.
        ObjC.SendVoid(_central, ObjC.Sel("setDelegate:"), IntPtr.Zero);
        // A call still going while nothing listens is cancelled; a link the phone
        // listens on is left as it is.
        HangUp(!Listened);
        SettleCallBackMark();
    }

    /// <summary>
    /// The CBCentralManager's delegate: only the state, and whether a call has come in.
    /// It is only ever created by this class, on its own queue, and only ever torn down
    /// from that same queue, so there is no other party to this.
    /// </summary>
    private static unsafe nint CentralDelegateClass()
    {
        // The four selectors map to the unmanaged static methods below; each type string is the
        // Objective-C encoding of that method's arguments.
        return ObjC.MakeClass("GalvinexCentralDelegate", "CBCentralManagerDelegate",
            [
                ("centralManagerDidUpdateState:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&CentralDidUpdateState, "v@:@"),
                ("centralManager:didConnectPeripheral:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&CentralDidConnect, "v@:@@"),
                ("centralManager:didFailToConnectPeripheral:error:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&CentralDidFail, "v@:@@@"),
                ("centralManager:didDisconnectPeripheral:error:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&CentralDidDisconnect, "v@:@@@"),
            ]);
    }

    /// <summary>
    /// One call made by this Central.  Nothing to say about any other Central (there is
    /// none, or this is not it any more), and nothing to lose if the title is gone by now.
    /// </summary>
    private static void CentralCallback(string what, nint central, Action<MacBlePeripheral> body)
    {
        // The static _current is the only way an unmanaged callback can find the instance.
        var me = _current;
        // The central is compared only once _central is set; a callback from any other manager is
        // dropped.
        if (me is null || me._disposed || (me._central is not 0 && central != me._central)) return;
        // Objects autoreleased during the body are freed when the pool is popped in finally, even
        // if the body throws.
        nint pool = ObjC.objc_autoreleasePoolPush();
        try { body(me); }
        catch (Exception ex) { Guarded.Report(what, ex); }
        finally { ObjC.objc_autoreleasePoolPop(pool); }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void CentralDidUpdateState(nint self, nint sel, nint central) => CentralCallback("central state", central, me =>
    {
        // The state is read from the central that called, not from _central.
        nint state = ObjC.SendInt(central, ObjC.Sel("state"));
        me.Say($"the calling side's state is {state}");
        // Any state but powered on ends the calls in hand; the next tick tries again
        // once it is back.
        if (state != ObjC.CbState.PoweredOn) { me.HangUp(cancel: false); me._trying = false; }
    });

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void CentralDidConnect(nint self, nint sel, nint central, nint phone) => CentralCallback("called phone answered", central, me =>
    {
        // Connecting is not enough; the call counts as answered only when the phone subscribes,
        // which the tick sees through Listened.
        me.Say("the known phone answered the call (" + ShortId(CentralId(phone)) + "); waiting for it to listen");
        // From here the wait for the phone to listen is the phone's, not the pause
        // before the next call: it is given up 20 seconds after this.
        me._trySince = Environment.TickCount64;
    });

    /// <summary>
    /// A call never connected.  More tries are made later.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void CentralDidFail(nint self, nint sel, nint central, nint phone, nint error) =>
        CentralCallback("call failed", central, me => me.OnCallEnded(phone, "the call did not get through: " + ObjC.ErrorText(error)));

    /// <summary>
    /// A call that had got through ended.  The next try will call again.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void CentralDidDisconnect(nint self, nint sel, nint central, nint phone, nint error) =>
        CentralCallback("call ended", central, me => me.OnCallEnded(phone,
            error is 0 ? "the link to the called phone is closed"
                       : "the link to the called phone was lost: " + ObjC.ErrorText(error)));

    /// <summary>One answer from a call, however it ended: said about, and scheduled again.</summary>
    private void OnCallEnded(nint phone, string why)
    {
        // The id is the key that the tick used when it retained the peripheral into _called.
        string id = CentralId(phone);
        Say(why + " (" + ShortId(id) + ")");
        // Only a peripheral that is still held is released, so a second callback for the same
        // phone does no harm.
        if (_called.Remove(id, out nint held)) ObjC.CFRelease(held);
        // While other peripherals from the same try are still pending, or no try is running, the
        // run is left as it is.
        if (_called.Count > 0 || !_trying) return;
        _trying = false;
        SettleCallBackMark();
        // The next call waits the pause for the current _tries, as after a timeout.
        PauseBeforeNextTry(Environment.TickCount64);
    }

    private readonly string _name;
    /// <summary>
    /// Start creates it; Send and CallBackAgain use it, and each returns at once while it is 0.
    /// </summary>
    private nint _queue;        // serial queue every CoreBluetooth call happens on
    private nint _delegate;
    /// <summary>
    /// Stays 0 until StartOnQueue creates it; most entry points return when it is 0.
    /// </summary>
    private nint _manager;      // CBPeripheralManager
    private bool _started;
    /// <summary>
    /// Volatile because Send and Dispose check it from other threads before going to the queue.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Compared with the service in each confirmation; a refused HID service is fatal, and any
    /// other refusal is only logged.
    /// </summary>
    private nint _hidService;
    // The service whose addition is being confirmed right now, and the queue of the
    // ones still waiting their turn.  macOS tells of one confirmation each, in order.
    private readonly List<(nint Service, string Name)> _toAdd = new();
    /// <summary>
    /// Service currently handed to addService:, or 0 when none is waiting for confirmation.
    /// </summary>
    private nint _adding;
    private string _addingName = string.Empty;
    private nint _serviceChanged;        // tells a phone to read the table again
    private nint _reportMap;
    private nint _controlPoint;
    private nint _protocolMode;
    private nint _keyboardIn;
    private nint _keyboardOut;
    private nint _mouseIn;
    private nint _absoluteIn;
    private nint _consumerIn;
    private nint _battery;
    private bool _published;
    /// <summary>
    /// Set when updateValue returns no and reports start to queue up; Drain clears it once the line
    /// is empty.
    /// </summary>
    private bool _stalled;          // macOS said "no" once; wait for the next okay
    private bool _ledSeen;          // said once

    // CBCharacteristicProperties
    private const nuint Read = 2;
    private const nuint WriteWithoutResponse = 4;
    private const nuint Write = 8;
    private const nuint Notify = 16;
    private const nuint Indicate = 32;

    // CBAttributePermissions
    private const nuint Readable = 1;
    private const nuint Writeable = 2;
    private const nuint ReadEncrypted = 4;
    private const nuint WriteEncrypted = 8;

    // CBATTError
    private const nint AttSuccess = 0;
    private const nint AttInvalidOffset = 7;
    private const nint AttAttributeNotFound = 10;

    // Per characteristic, the ids of the phones listening to it right now.
    private readonly Dictionary<nint, HashSet<string>> _subscribers = new();
    /// <summary>
    /// Each central is held with CFRetain under its id until it stops listening to every
    /// characteristic, or until ResetConnections.
    /// </summary>
    private readonly Dictionary<string, nint> _centrals = new();             // id -> held central object
    /// <summary>
    /// A phone gets at most one Service Changed indication until it stops listening or the
    /// connections are reset.
    /// </summary>
    private readonly HashSet<string> _serviceChangedSent = new();            // addressed once each

    /// <summary>
    /// Reports that CoreBluetooth would not take yet, in arrival order, with their characteristic.
    /// </summary>
    private readonly Queue<(nint Characteristic, byte[] Report)> _pending = new();
    /// <summary>
    /// When the line grows past this, Thin keeps only the newest report per characteristic.
    /// </summary>
    private const int MostPending = 120;

    // Filled and settled on the Bluetooth queue, read from anywhere else in
    // a moment's hurry: single fields are atomic, and a count's instant is no
    // more than a screen needs to know.
    private volatile RadioState _radio;
    private volatile bool _advertising;
    private volatile bool _asleep;     // the last control point value said sleep
    private volatile string? _problem;
    private volatile int _keyboard;
    private volatile int _mouse;
    private volatile int _absolute;
    private volatile int _consumer;

    // The methods of CBPeripheralManagerDelegate, and the current
    // MacBlePeripheral.  The callbacks arrive on _queue and carry the
    // queue's own opinion about which manager is meant; the field can
    // already be null while the last confirmations arrive, after Dispose.
    private static MacBlePeripheral? _current;

    public MacBlePeripheral(string name) => _name = name;

    public event Action<string>? Log;

    /// <summary>
    /// These getters read volatile fields written on _queue, so callers on other threads see recent
    /// values without locking.
    /// </summary>
    public RadioState Radio => _radio;
    public bool Advertising => _advertising;
    public string? Problem => _problem;
    public int KeyboardSubscribers => _keyboard;
    public int MouseSubscribers => _mouse;
    public int AbsoluteSubscribers => _absolute;
    public int ConsumerSubscribers => _consumer;
    public bool PhoneAsleep => _asleep;

    private void Say(string line) => Log?.Invoke("[ble  ] " + line);

    /// <summary>
    /// Can be called only once; later calls return without doing anything, even if the first one
    /// threw.
    /// </summary>
    public void Start()
    {
        if (_started) return;
        _started = true;

        // The framework has to be loaded before any CoreBluetooth class can be looked up by name.
        if (!ObjC.LoadFramework("CoreBluetooth")) throw new InvalidOperationException(Lang.T("CoreBluetooth не найден"));

        _queue = Gcd.Queue("galvinex.bluetooth");
        Exception? error = null;
        // StartOnQueue runs synchronously on the Bluetooth queue, so the managers are made on the
        // queue they will call back on.
        Gcd.Sync(_queue, () =>
        {
            try { StartOnQueue(); }
            catch (Exception ex) { error = ex; }
        });
        // An error thrown on the queue is caught there and thrown again here, on the caller's
        // thread, after the radio state is set to Failed.
        if (error is not null)
        {
            _radio = RadioState.Failed;
            _problem = error.Message;
            throw new InvalidOperationException(error.Message, error);
        }
    }

    /// <summary>
    /// A missing usage description sets Failed and returns without throwing, so Start returns
    /// normally and Radio and Problem tell why.
    /// </summary>
    private void StartOnQueue()
    {
        // Under dotnet run there is no application bundle, and without
        // NSBluetoothAlwaysUsageDescription in Info.plist the Bluetooth part
        // is not started at all.
        if (ObjC.InfoPlistValue("NSBluetoothAlwaysUsageDescription") is null)
        {
            _radio = RadioState.Failed;
            _problem = "the program was not started as an application (no NSBluetoothAlwaysUsageDescription in Info.plist)";
            Say(_problem);
            return;
        }

        // Set before the manager exists, because the first state callback looks up _current.
        _current = this;
        Say("making the delegate");
        _delegate = ObjC.New(DelegateClass());
        Say($"making CBPeripheralManager (authorization {Authorization()})");
        // Passing _queue here makes CoreBluetooth deliver every peripheral callback on the same
        // serial queue that Send uses.
        _manager = ObjC.Send(ObjC.Alloc("CBPeripheralManager"), ObjC.Sel("initWithDelegate:queue:"),
                             _delegate, _queue);
        if (_manager is 0) throw new InvalidOperationException(Lang.T("CBPeripheralManager не создан"));
        Say("CBPeripheralManager made; waiting for the radio's state");
        // The timer starts now, but CallBackTick does nothing until the services are published and
        // the radio is on.
        StartCallingBack();
    }

    /// <summary>CBManager's authorization, or -1 where macOS does not have it.</summary>
    private static nint Authorization()
    {
        // The authorization is read from the class, not from an instance; a 0 answer is how
        // OnState tells "not asked yet" apart.
        nint manager = ObjC.TryClass("CBManager");
        if (!ObjC.RespondsTo(manager, "authorization")) return -1;
        return ObjC.SendInt(manager, ObjC.Sel("authorization"));
    }

    public void Dispose()
    {
        // The flag is set before the queue work, so timer ticks, Send and callbacks already in
        // flight bail out.
        if (_disposed) return;
        _disposed = true;
        // If Start never got as far as the manager, there is nothing on the queue to take down.
        if (_queue is 0 || _manager is 0) return;

        try
        {
            // Taking down synchronously on the queue means no callback body runs at the same time,
            // because they share that serial queue.
            Gcd.Sync(_queue, () =>
            {
                Say("stopping");
                // The call-back side is stopped first, while _central and the Guard mark are still
                // in place.
                StopCallingBack();
                if (ObjC.SendBool(_manager, ObjC.Sel("isAdvertising")) is not 0)
                    ObjC.SendVoid(_manager, ObjC.Sel("stopAdvertising"));
                // Services are removed and the delegate detached before the connections are
                // released, so no new subscription refills them.
                ObjC.SendVoid(_manager, ObjC.Sel("removeAllServices"));
                ObjC.SendVoid(_manager, ObjC.Sel("setDelegate:"), IntPtr.Zero);
                _published = false;
                _advertising = false;
                ResetConnections();
            });
        }
        catch (Exception ex)
        {
            Say("while stopping: " + ex.GetType().Name + ": " + ex.Message);
        }
        // Only clears _current if it still points here, so a newer instance is not unhooked.
        if (ReferenceEquals(_current, this)) _current = null;
    }

    /// <summary>
    /// Registers the delegate class for the peripheral manager; each entry pairs a selector with an
    /// unmanaged function pointer and its type encoding.
    /// </summary>
    private static unsafe nint DelegateClass() => ObjC.MakeClass("GalvinexBluetoothDelegate", "CBPeripheralManagerDelegate",
        [
            ("peripheralManagerDidUpdateState:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&DidUpdateState, "v@:@"),
            ("peripheralManager:didAddService:error:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&DidAddService, "v@:@@@"),
            ("peripheralManagerDidStartAdvertising:error:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&DidStartAdvertising, "v@:@@"),
            ("peripheralManager:central:didSubscribeToCharacteristic:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&DidSubscribe, "v@:@@@"),
            ("peripheralManager:central:didUnsubscribeFromCharacteristic:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&DidUnsubscribe, "v@:@@@"),
            ("peripheralManager:didReceiveReadRequest:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&DidReceiveRead, "v@:@@"),
            ("peripheralManager:didReceiveWriteRequests:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&DidReceiveWrites, "v@:@@"),
            ("peripheralManagerIsReadyToUpdateSubscribers:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&IsReadyToUpdate, "v@:@"),
        ]);

    /// <summary>One call from macOS: takes its queue's view on trust and nothing else.</summary>
    private static void Callback(string what, nint manager, Action<MacBlePeripheral> body)
    {
        // Every peripheral callback passes through here, so the disposed and manager checks cover
        // all of them.
        var me = _current;
        // Confirmations from a manager other than _manager, or arriving after Dispose, are dropped
        // here.
        if (me is null || me._disposed || manager != me._manager) return;
        nint pool = ObjC.objc_autoreleasePoolPush();
        try { body(me); }
        catch (Exception ex) { Guarded.Report(what, ex); }     // an exception may not cross back into the runtime
        finally { ObjC.objc_autoreleasePoolPop(pool); }       // objects are created for the duration of a callback
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void DidUpdateState(nint self, nint sel, nint manager)
    {
        // Runs before Callback, so a state update that arrives while _manager is still 0 can adopt
        // the manager and pass the check.
        var me = _current;
        if (me is not null && me._manager is 0) me._manager = manager;
        Callback("state", manager, me => me.OnState());
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void DidAddService(nint self, nint sel, nint manager, nint service, nint error) =>
        Callback("service added", manager, me => me.OnServiceAdded(service, error));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void DidStartAdvertising(nint self, nint sel, nint manager, nint error) =>
        Callback("advertising", manager, me => me.OnAdvertising(error));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void DidSubscribe(nint self, nint sel, nint manager, nint central, nint characteristic) =>
        Callback("subscribe", manager, me => me.OnSubscription(central, characteristic, true));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void DidUnsubscribe(nint self, nint sel, nint manager, nint central, nint characteristic) =>
        Callback("unsubscribe", manager, me => me.OnSubscription(central, characteristic, false));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void DidReceiveRead(nint self, nint sel, nint manager, nint request) =>
        Callback("read", manager, me => me.OnRead(request));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void DidReceiveWrites(nint self, nint sel, nint manager, nint requests) =>
        Callback("write", manager, me => me.OnWrites(requests));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void IsReadyToUpdate(nint self, nint sel, nint manager) =>
        Callback("ready", manager, me => me.Drain());

    private void OnState()
    {
        // Any state change, including PoweredOn after PoweredOn, tears down what came before and
        // starts over.
        nint state = ObjC.SendInt(_manager, ObjC.Sel("state"));
        nint authorization = Authorization();
        Say($"radio state {state}, authorization {authorization}");

        // Subscriptions, held centrals and queued reports belong to the old radio session and are
        // dropped.
        ResetConnections();
        _published = false;
        _advertising = false;
        _toAdd.Clear();
        _adding = IntPtr.Zero;
        // Only PoweredOn rebuilds the table; every other state leaves nothing published and
        // nothing advertised.
        switch (state)
        {
            case ObjC.CbState.Resetting:
                _radio = RadioState.Resetting;
                break;

            case ObjC.CbState.Unsupported:
                _radio = RadioState.Unsupported;
                break;

            case ObjC.CbState.Unauthorized:
                // An Unauthorized state with authorization 0 is treated as Unknown, because the
                // user has not been asked yet.
                _radio = authorization is 0 ? RadioState.Unknown     // not asked yet: the question may still come
                       : RadioState.NotAllowed;
                break;

            case ObjC.CbState.PoweredOff:
                _radio = RadioState.Off;
                break;

            case ObjC.CbState.PoweredOn:
                _radio = RadioState.Ready;
                _problem = null;
                // The call-back tick is also held back after each radio restart.
                _nextTryAt = Environment.TickCount64 + LetThePhoneComeFirstMs;   // give the phone time to come by itself
                ObjC.SendVoid(_manager, ObjC.Sel("removeAllServices"));   // clears any left by an earlier state visit
                // BuildServices fills the table and _toAdd; AddNextService then hands over the
                // first service, and each confirmation adds the next.
                BuildServices();
                AddNextService();
                break;

            default:
                _radio = RadioState.Unknown;
                break;
        }
    }

    /// <summary>
    /// Draws up the GATT table of a keyboard and pointer and queues its services in _toAdd: the
    /// Generic Attribute service with Service Changed, device information, battery, and the HID
    /// service with an input report characteristic per report id and an output report for the
    /// keyboard's id.
    /// </summary>
    private void BuildServices()
    {
        _serviceChanged = Characteristic(HidDescriptors.ServiceChanged, Indicate, null, 0);
        _battery = Characteristic(HidDescriptors.BatteryLevel, Read | Notify, null, Readable);
        // Values that never change are handed over fixed, and macOS answers their reads itself.
        nint manufacturer = Characteristic(HidDescriptors.ManufacturerName, Read, System.Text.Encoding.UTF8.GetBytes("Galvinex"), Readable);
        nint pnpId = Characteristic(HidDescriptors.PnpId, Read, HidDescriptors.PnpIdValue, Readable);
        nint information = Characteristic(HidDescriptors.HidInformation, Read, HidDescriptors.HidInformationValue, Readable);
        // The report map and the reports ask for an encrypted link, which makes the phone pair.
        _reportMap = Characteristic(HidDescriptors.ReportMap, Read, null, ReadEncrypted);
        _controlPoint = Characteristic(HidDescriptors.HidControlPoint, WriteWithoutResponse, null, WriteEncrypted);
        _protocolMode = Characteristic(HidDescriptors.ProtocolMode, Read | WriteWithoutResponse, null, ReadEncrypted | WriteEncrypted);
        _keyboardIn = Report(HidPayload.Keyboard, HidDescriptors.ReportTypeInput, Read | Notify, ReadEncrypted);
        _keyboardOut = Report(HidPayload.Keyboard, HidDescriptors.ReportTypeOutput, Read | Write | WriteWithoutResponse, ReadEncrypted | WriteEncrypted);
        _mouseIn = Report(HidPayload.Mouse, HidDescriptors.ReportTypeInput, Read | Notify, ReadEncrypted);
        _absoluteIn = Report(HidPayload.Absolute, HidDescriptors.ReportTypeInput, Read | Notify, ReadEncrypted);
        _consumerIn = Report(HidPayload.Consumer, HidDescriptors.ReportTypeInput, Read | Notify, ReadEncrypted);

        _hidService = Service(HidDescriptors.HidService, information, _reportMap, _controlPoint, _protocolMode,
                              _keyboardIn, _keyboardOut, _mouseIn, _absoluteIn, _consumerIn);
        _toAdd.Add((Service(HidDescriptors.GenericAttributeService, _serviceChanged), "generic attribute"));
        _toAdd.Add((Service(HidDescriptors.DeviceInformationService, manufacturer, pnpId), "device information"));
        _toAdd.Add((Service(HidDescriptors.BatteryService, _battery), "battery"));
        _toAdd.Add((_hidService, "HID"));
    }

    private static nint Uuid(string text) => ObjC.Send(ObjC.Class("CBUUID"), ObjC.Sel("UUIDWithString:"), ObjC.String(text));

    /// <summary>
    /// A null fixedValue gives a characteristic with no cached value, so every read of it goes to
    /// OnRead.
    /// </summary>
    private static nint Characteristic(ushort id, nuint properties, byte[]? fixedValue, nuint permissions)
    {
        // The characteristic type is the 16-bit id turned into a CBUUID through its short string
        // form.
        nint c = ObjC.SendCharacteristic(ObjC.Alloc("CBMutableCharacteristic"), ObjC.Sel("initWithType:properties:value:permissions:"),
                                           Uuid(HidDescriptors.Short(id)), properties,
                                           fixedValue is null ? IntPtr.Zero : ObjC.Data(fixedValue), permissions);
        if (c is 0) throw new InvalidOperationException($"characteristic {id:X4} was not made");
        return c;
    }

    /// <summary>A report characteristic with its own 0x2908 descriptor (report id and report type).</summary>
    private static nint Report(byte reportId, byte reportType, nuint properties, nuint permissions)
    {
        // Every report characteristic uses the same type, so the descriptor made below is what
        // tells them apart.
        nint c = Characteristic(HidDescriptors.Report, properties, null, permissions);
        // Two bytes: the report id first, then the report type.
        byte[] reference = [reportId, reportType];
        nint d = ObjC.Send(ObjC.Alloc("CBMutableDescriptor"), ObjC.Sel("initWithType:value:"),
                           Uuid(HidDescriptors.Short(HidDescriptors.ReportReference)), ObjC.Data(reference));
        if (d is 0) throw new InvalidOperationException("the report reference descriptor was not made");
        // Setting descriptors replaces any that are already there; each report gets exactly this
        // one.
        ObjC.SendVoid(c, ObjC.Sel("setDescriptors:"), ObjC.Array(d));
        return c;
    }

    private static nint Service(ushort id, params nint[] characteristics)
    {
        // The final argument 1 marks the service as primary.
        nint s = ObjC.SendWithBool(ObjC.Alloc("CBMutableService"), ObjC.Sel("initWithType:primary:"),
                                   Uuid(HidDescriptors.Full(id)), 1);
        if (s is 0) throw new InvalidOperationException($"service {id:X4} was not made");
        ObjC.SendVoid(s, ObjC.Sel("setCharacteristics:"), ObjC.Array(characteristics));
        return s;
    }

    /// <summary>
    /// The services go in one at a time, and the next is added only when macOS has
    /// confirmed the one before.
    /// </summary>
    private void AddNextService()
    {
        // An empty list means every service has been confirmed, so the table counts as published
        // and advertising can begin.
        if (_toAdd.Count == 0)
        {
            _published = true;
            Say("all services are published");
            Advertise();
            return;
        }
        (_adding, _addingName) = _toAdd[0];
        // Taking the head keeps the order in which BuildServices queued the services.
        _toAdd.RemoveAt(0);
        Say("adding the " + _addingName + " service");
        // Nothing more is added until OnServiceAdded confirms this one.
        ObjC.SendVoid(_manager, ObjC.Sel("addService:"), _adding);
    }

    private void OnServiceAdded(nint service, nint error)
    {
        // Only the service that was handed over now ends a turn: a confirmation that
        // belongs to an earlier table (one still in the air when it was drawn up) is
        // swallowed, and the service in hand stays with us.
        if (service != _adding)
        {
            Say("a service of an earlier table was confirmed; ignored");
            return;
        }
        // Read before _adding is cleared, because the error branch needs to know whether it was
        // the HID service.
        bool hid = service == _hidService;
        // Cleared before the next service is handed over, so a late duplicate confirmation for
        // this service no longer matches.
        _adding = IntPtr.Zero;

        if (error is not 0)
        {
            string reason = ObjC.ErrorText(error);
            Say("the " + _addingName + " service was refused: " + reason);
            // A refused HID service stops the chain: nothing more is added, _published stays false
            // and there is no advertising.
            if (hid) { _radio = RadioState.Failed; _problem = "macOS refused the HID service: " + reason; return; }
            // Battery is a nicety; without it the rest still stands and can be published.
        }
        else Say("the " + _addingName + " service is added");

        // A refused service other than HID still moves the chain on, so the rest is published
        // without it.
        AddNextService();
    }

    private void Advertise()
    {
        // Also called after every subscription change; before publication, or without a manager,
        // it does nothing.
        if (!_published || _manager is 0) return;
        // When CoreBluetooth is already advertising, only the flag is refreshed, so advertising is
        // never started twice.
        if (ObjC.SendBool(_manager, ObjC.Sel("isAdvertising")) is not 0) { _advertising = true; return; }

        // The advertisement carries the local name and one short service id, which a phone can use
        // to pick this Mac out.
        var data = ObjC.Dictionary(
            (ObjC.Constant("CoreBluetooth", "CBAdvertisementDataLocalNameKey", "kCBAdvDataLocalName"), ObjC.String(_name)),
            (ObjC.Constant("CoreBluetooth", "CBAdvertisementDataServiceUUIDsKey", "kCBAdvDataServiceUUIDs"),
             ObjC.Array(Uuid(HidDescriptors.Short(HidDescriptors.HidService))))
        );
        Say("announcing as \"" + _name + "\"");
        // The outcome arrives later through DidStartAdvertising and OnAdvertising.
        ObjC.SendVoid(_manager, ObjC.Sel("startAdvertising:"), data);
    }

    private void OnAdvertising(nint error)
    {
        // The flag comes from the manager itself rather than from the error, because an error can
        // come while advertising still runs.
        _advertising = ObjC.SendBool(_manager, ObjC.Sel("isAdvertising")) is not 0;
        if (error is not 0)
        {
            string reason = ObjC.ErrorText(error);
            Say("announcing: " + reason);
            // Only an error that leaves advertising off counts as a failure of the radio.
            if (!_advertising) { _radio = RadioState.Failed; _problem = "macOS did not start announcing: " + reason; }
        }
        else Say("announcing has started: the phone can find this Mac now");
    }

    private void ResetConnections()
    {
        // Each call site runs on _queue, so nothing else reads these collections while they are
        // cleared.
        _subscribers.Clear();
        // Every central retained by Remember is released here, once each.
        foreach (nint c in _centrals.Values) ObjC.CFRelease(c);
        _centrals.Clear();
        _serviceChangedSent.Clear();
        _pending.Clear();
        _stalled = false;
        _asleep = false;
        // Recount brings the four public counters down to 0, so Listened is false after a reset.
        Recount();
    }

    /// <summary>Where in the table a characteristic is, in words the log can use.</summary>
    private string NameOf(nint characteristic) => characteristic == _keyboardIn ? "keyboard"
        : characteristic == _mouseIn ? "mouse"
        : characteristic == _absoluteIn ? "absolute pointer"
        : characteristic == _consumerIn ? "consumer keys"
        : characteristic == _battery ? "battery"
        : characteristic == _serviceChanged ? "service changed"
        : characteristic == _keyboardOut ? "keyboard lamps"
        : characteristic == _reportMap ? "report map"
        : characteristic == _protocolMode ? "protocol mode"
        : characteristic == _controlPoint ? "control point"
        : "another characteristic";

    private static string CentralId(nint central)
    {
        // "?" stands for any central without an identifier, so all such centrals share one key.
        if (central is 0) return "?";
        nint identifier = ObjC.Send(central, ObjC.Sel("identifier"));
        return identifier is 0 ? "?" : ObjC.Text(ObjC.Send(identifier, ObjC.Sel("UUIDString"))) ?? "?";
    }

    /// <summary>Holds the central while the phone is listening (someone has to keep it alive).</summary>
    private string Remember(nint central)
    {
        // The same id is returned whether or not the central was retained here, so callers can key
        // by it.
        string id = CentralId(central);
        // Retained once per id; a repeat from the same phone keeps the first object.
        if (central is not 0 && !_centrals.ContainsKey(id)) _centrals[id] = ObjC.CFRetain(central);
        return id;
    }

    /// <summary>Whether a characteristic carries input reports.</summary>
    private bool IsInput(nint characteristic) => characteristic == _keyboardIn || characteristic == _mouseIn
                                              || characteristic == _absoluteIn || characteristic == _consumerIn;

    /// <summary>
    /// A characteristic of 0 (an unknown report id in Send) counts as having no listeners.
    /// </summary>
    private int Listeners(nint characteristic) => characteristic is 0 || !_subscribers.TryGetValue(characteristic, out var s) ? 0 : s.Count;

    /// <summary>
    /// Copies the set sizes into the volatile counters that the UI and Listened read.
    /// </summary>
    private void Recount()
    {
        _keyboard = Listeners(_keyboardIn);
        _mouse = Listeners(_mouseIn);
        _absolute = Listeners(_absoluteIn);
        _consumer = Listeners(_consumerIn);
    }

    private void OnSubscription(nint central, nint characteristic, bool subscribed)
    {
        // Remember runs for unsubscribes too; the release below then decides whether the central
        // stays held.
        string id = Remember(central);
        // Sets use ordinal comparison; a phone's id is counted once per characteristic, however
        // often it subscribes.
        if (!_subscribers.TryGetValue(characteristic, out var listeners)) _subscribers[characteristic] = listeners = new HashSet<string>(StringComparer.Ordinal);
        if (subscribed) listeners.Add(id); else listeners.Remove(id);

        Say($"{(subscribed ? "a phone listens to" : "a phone stopped listening to")} {NameOf(characteristic)} ({ShortId(id)})");
        // Any subscription to an input report means the phone is active again, so the sleep flag
        // is cleared.
        if (subscribed && IsInput(characteristic))
        {
            _asleep = false;
            // The first phone to listen to an input report is remembered, so that it
            // can be called back later.
            if (Listeners(characteristic) == 1 && id is not "?") _callBack?.RememberPhone(id);
        }
        // A central is released only when its id no longer appears in any characteristic's set;
        // its Service Changed mark goes too, so a later reconnect can be taught again.
        if (!subscribed && !_subscribers.Values.Any(listeners => listeners.Contains(id)) && _centrals.Remove(id, out nint held))
        {
            ObjC.CFRelease(held);
            _serviceChangedSent.Remove(id);
        }
        Recount();
        // Advertising is confirmed or restarted after each change in who listens.
        Advertise();
        if (!subscribed) Drain();       // the queue of reports may have been waiting for the only listener
    }

    private static string ShortId(string id) => id.Length > 8 ? id[..8] : id;

    private void OnRead(nint request)
    {
        // The request carries the characteristic, the offset and the central, all read from it
        // here.
        nint characteristic = ObjC.Send(request, ObjC.Sel("characteristic"));
        // For a long value such as the report map, the phone reads in pieces at increasing
        // offsets.
        int offset = (int)ObjC.SendUInt(request, ObjC.Sel("offset"));
        Remember(ObjC.Send(request, ObjC.Sel("central")));

        // Every characteristic that can be read answers; one that has no value here is refused.
        byte[]? value = characteristic == _reportMap ? HidDescriptors.ExtendedReportMapValue
                      : characteristic == _protocolMode ? [1]
                      : characteristic == _battery ? [100]
                      : characteristic == _keyboardIn ? new byte[HidReports.KeyboardReportLength]
                      : characteristic == _mouseIn ? new byte[HidReports.MouseReportLength]
                      : characteristic == _absoluteIn ? new byte[HidReports.AbsolutePointerReportLength]
                      : characteristic == _consumerIn ? [0]
                      : characteristic == _keyboardOut ? [0]
                      : null;

        if (value is null) { Say("read of " + NameOf(characteristic) + ": nothing to give"); Respond(request, AttAttributeNotFound); return; }
        // An offset equal to the length is allowed and returns an empty value; for example, offset
        // 8 on the 8-byte keyboard report returns 0 bytes.
        if (offset < 0 || offset > value.Length) { Respond(request, AttInvalidOffset); return; }
        if (characteristic == _reportMap) Say($"the phone reads the report map ({value.Length} bytes, from {offset})");

        // Only the bytes from the offset onward are sent; CoreBluetooth caps each piece to what
        // the link carries.
        ObjC.SendVoid(request, ObjC.Sel("setValue:"), ObjC.Data(value.AsSpan(offset)));
        Respond(request, AttSuccess);
    }

    private void Respond(nint request, nint result) =>
        ObjC.SendVoidResult(_manager, ObjC.Sel("respondToRequest:withResult:"), request, result);

    private void OnWrites(nint requests)
    {
        // Every request in the batch is handled, but CoreBluetooth expects a single response for
        // the batch, given with the first request.
        int count = ObjC.Count(requests);
        for (int i = 0; i < count; i++)
        {
            nint request = ObjC.At(requests, i);
            nint characteristic = ObjC.Send(request, ObjC.Sel("characteristic"));
            nint central = ObjC.Send(request, ObjC.Sel("central"));
            string id = Remember(central);
            byte[] value = ObjC.Bytes(ObjC.Send(request, ObjC.Sel("value")));

            // A control point write keeps the sleep flag up to date, and it is also the sign that
            // a returning phone may need the table read again.
            if (characteristic == _controlPoint)
            {
                // An empty write is read as command 0, so it too sets the sleep flag.
                byte command = value.Length > 0 ? value[0] : (byte)0;
                Say($"control point <- 0x{command:X2}");
                _asleep = command == 0;     // 0 is Suspend
                // The check uses the central that wrote, so an indication goes only to that phone.
                RecoverFromAnOldTable(central, id);
            }
            else if (characteristic == _keyboardOut)
            {
                // Status from the phone (lock lamps); only noted once.
                if (!_ledSeen) Say("the phone wrote the keyboard lamps");
                _ledSeen = true;
            }
            else Say($"write to {NameOf(characteristic)} ({value.Length} bytes)");
        }

        // Every write in the batch is answered with success, including writes to characteristics
        // that have no handler here.
        if (count > 0) Respond(ObjC.At(requests, 0), AttSuccess);
    }

    /// <summary>A reconnecting phone that still remembers an older table is asked to read it again.</summary>
    private void RecoverFromAnOldTable(nint central, string id)
    {
        // Without a Service Changed characteristic in the table, or without a central, nothing can
        // be sent.
        if (_serviceChanged is 0 || central is 0) return;
        // Only a phone that has been here and gone away: one that listens to an input
        // report right now has chosen it, and teaching it again would only bother it.
        bool listenedBefore = _subscribers.Any(pair => IsInput(pair.Key) && pair.Value.Contains(id));
        bool wasFollowing = _subscribers.TryGetValue(_serviceChanged, out var listeners) && listeners.Contains(id);
        // The phone has to follow Service Changed but no input report, and _serviceChangedSent.Add
        // makes this happen only once per id.
        if (listenedBefore || !wasFollowing || !_serviceChangedSent.Add(id)) return;

        Say("the phone seems to remember an older table; asking it to read the table again");
        // The result of updateValue is not checked, so an indication that cannot go out now is not
        // retried.
        ObjC.SendBool(_manager, ObjC.Sel("updateValue:forCharacteristic:onSubscribedCentrals:"),
                      ObjC.Data([0x10, 0x00, 0xFF, 0xFF]), _serviceChanged, ObjC.Array(central));
    }

    public bool Send(byte reportId, byte[] payload)
    {
        // These checks run off the queue using volatile fields; _published is checked on the
        // queue, where it is written.
        if (_disposed || _manager is 0 || _queue is 0 || _radio != RadioState.Ready) return false;
        // True means the report was sent or put in line; false means nothing could carry it.
        bool accepted = false;
        // Sync makes each report reach CoreBluetooth or _pending before Send returns, in the order
        // the callers made them.
        Gcd.Sync(_queue, () =>
        {
            // Returning here leaves accepted false, so a report sent during a rebuild is refused,
            // not queued.
            if (!_published) return;
            // Report ids 1 to 4 choose the input characteristic; any other id gives 0, which has
            // no listeners.
            nint characteristic = reportId switch
            {
                HidPayload.Keyboard => _keyboardIn,
                HidPayload.Mouse => _mouseIn,
                HidPayload.Absolute => _absoluteIn,
                HidPayload.Consumer => _consumerIn,
                _ => IntPtr.Zero,
            };
            // With no phone subscribed, the report is dropped and the caller hears false.
            if (Listeners(characteristic) is 0) return;
            accepted = true;

            // A direct update is tried only when nothing is waiting, so a new report never passes
            // an older one already in line.
            if (_pending.Count ==0 && Update(characteristic, payload)) { return; }
            // When CoreBluetooth says no, the report waits until IsReadyToUpdate calls Drain.
            _pending.Enqueue((characteristic, payload));
            // At 121 waiting reports the line is thinned; one report more than MostPending is
            // enough to trigger it.
            if (_pending.Count > MostPending) Thin();
            if (!_stalled) { _stalled = true; Say("Bluetooth is busy; reports wait in line"); }
        });
        return accepted;
    }

    /// <summary>
    /// No centrals are named, so the value goes to every phone subscribed to this characteristic;
    /// false means CoreBluetooth's send queue is full.
    /// </summary>
    private bool Update(nint characteristic, byte[] payload) =>
        ObjC.SendBool(_manager, ObjC.Sel("updateValue:forCharacteristic:onSubscribedCentrals:"),
                      ObjC.Data(payload), characteristic, IntPtr.Zero) is not 0;

    private void Drain()
    {
        // After a radio reset the line is empty anyway; this also guards a ready callback that
        // arrives before publication.
        if (!_published || _manager is 0) return;
        while (_pending.Count > 0)
        {
            // Peek, not Dequeue: a report that cannot go out yet stays at the head, so the order
            // holds.
            var (characteristic, report) = _pending.Peek();
            // A report for a characteristic that has lost all listeners is dropped without an
            // attempt, which is why an unsubscribe calls Drain.
            if (Listeners(characteristic) is > 0 && !Update(characteristic, report)) return;   // said no again; wait for the next one
            _pending.Dequeue();
        }
        // The busy message and this one are paired through _stalled, so each shows once per busy
        // spell.
        if (_stalled) { _stalled = false; Say("Bluetooth takes reports again"); }
    }

    /// <summary>One report per characteristic: always the newest.</summary>
    private void Thin()
    {
        // Example: a line of K1, M1, K2 gives order M, K and latest K = K2, so the line becomes
        // M1, K2 with 1 report dropped.
        var latest = new Dictionary<nint, byte[]>();
        var order = new List<nint>();
        foreach (var (characteristic, report) in _pending)
        {
            // Moving the characteristic to the end puts each one at the position of its newest
            // report.
            order.Remove(characteristic);
            order.Add(characteristic);
            latest[characteristic] = report;
        }

        // Counted before Clear: the waiting reports minus the one kept for each distinct
        // characteristic.
        int dropped = _pending.Count - order.Count;
        _pending.Clear();
        foreach (nint c in order) _pending.Enqueue((c, latest[c]));
        // The log line is written every time the line is thinned.
        Say($"the line of reports was too long; {dropped} older ones were dropped");
    }
}
