/*
 * Declares the Bluetooth HID contracts: a peripheral that is started, sends reports by id and
 * payload, and exposes radio state, advertising, subscriber counts and phone sleep.
 */
using System;

namespace Galvinex.Core.Hid
{
    public interface ICallsBack
    {
        void CallBackAgain();
    }

    public interface IHidPeripheral : IDisposable
    {
        void Start();
        bool Send(byte reportId, byte[] payload);

        RadioState Radio { get; }
        bool Advertising { get; }
        string Problem { get; }
        int KeyboardSubscribers { get; }
        int MouseSubscribers { get; }
        int AbsoluteSubscribers { get; }
        int ConsumerSubscribers { get; }

        bool PhoneAsleep { get; }

        event Action<string> Log;
    }

    public enum RadioState
    {
        Unknown,
        Unsupported,
        NotAllowed,
        Off,
        Resetting,
        Ready,
        Failed
    }

    /// <summary>
    /// Bits follow the HID boot keyboard modifier byte: left keys in bits 0–3, right keys in bits
    /// 4–7.
    /// </summary>
    [Flags] public enum KeyModifiers : byte
    {
        None = 0,
        LeftControl = 1 << 0,
        LeftShift = 1 << 1,
        LeftAlt = 1 << 2,
        LeftGui = 1 << 3,
        RightControl = 1 << 4,
        RightShift = 1 << 5,
        RightAlt = 1 << 6,
        RightGui = 1 << 7
    }

    /// <summary>
    /// Bits 0–2 follow the HID mouse button byte.
    /// </summary>
    [Flags] public enum MouseButtons : byte
    {
        None = 0,
        Left = 1 << 0,
        Right = 1 << 1,
        Middle = 1 << 2
    }
}
