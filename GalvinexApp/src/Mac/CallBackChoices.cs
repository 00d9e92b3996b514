using System;
using System.Collections.Generic;
using Galvinex.Core.App;

namespace Galvinex.App.Mac;

/// <summary>
/// What the native shell hands the engine: a source of known phone numbers,
/// a hook that remembers a number, and the crash guard.
/// </summary>
sealed record CallBackChoices(
    Func<IReadOnlyList<string>> KnownPhones,
    Action<string> RememberPhone,
    CrashGuard Guard);
