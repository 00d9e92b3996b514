/*
 * Shared input contracts, including PointerVerdict, which Situations reads to decide whether the
 * iPhone answers presses; it treats NotAnswered and NotAnsweredAlive alike.
 */
using System;
using Galvinex.Core.Hid;
using Galvinex.Core.Screen;

namespace Galvinex.Core.Input
{
    public interface IPhoneSurface
    {
        void ShowPointer(bool visible, bool down);
        void TakeKeyboard();
        void DropKeyboard();
        void InputStateChanged();
    }

    public enum KeyKind
    {
        None,
        Key,
        Escape,
        Home
    }

    public enum PointerButton
    {
        Left,
        Middle,
        Right,
        Other
    }

    public enum PointerVerdict
    {
        Unknown,
        Answered,
        NotAnswered,
        NotAnsweredAlive
    }

    public interface IOneShot : IDisposable
    {
        void Start();
    }
}
