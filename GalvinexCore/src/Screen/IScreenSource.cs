/*
 * Describes the capture side: an IScreenSource whose State drives the picture card and checklist,
 * plus a callback that receives raw pixels with width, height and stride.
 */
using System;

namespace Galvinex.Core.Screen
{
    public enum ScreenState
    {
        /// <summary>Nothing asked yet.</summary>
        Idle,
        /// <summary>Capture is allowed; no cable or no trusted phone on it now.</summary>
        NoDevice,
        /// <summary>The Mac refuses screen capture to this app. Only permission can help.</summary>
        NotAllowed,
        /// <summary>
        /// Situations treats Opening and Live alike as the phone being seen over the cable.
        /// </summary>
        Opening,
        Live,
        /// <summary>Permission is there, yet no capture session opened this time.</summary>
        Failed
    }

    public delegate void FrameReader(nint pixels, int width, int height, int stride);

    public interface IScreenSource : IDisposable
    {
        void Start();

        void Restart();
        ScreenState State { get; }
        string DeviceName { get; }
        string Problem { get; }
        event Action<string> Log;
    }
}
