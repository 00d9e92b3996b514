/*
 * Operating-system services the app calls: opening permission settings, revealing a path, and
 * reporting the active keyboard input source and system facts.
 */
using Galvinex.Core.App;

namespace Galvinex.App;

interface IPlatform
{
    /// <summary>Where the user grants the named ability, or false when there is no screen for it here.</summary>
    bool OpenSettings(Fix fix);
    void Reveal(string path);

    /// <summary>Which keyboard would be applied to a keystroke typed right now.</summary>
    string? CurrentInputSource();

    /// <summary>Whether this platform can name it at all, so the fact can say it could not rather than guessing.</summary>
    bool CanTellInputSource { get; }
    string? SystemFacts();
}
