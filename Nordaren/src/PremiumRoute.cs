using System;
using System.Collections.Generic;

namespace Nordaren;

// The premium voice a read goes through: the entitlement token, the voice, a callback for the
// remaining free allowance, and optional further voices.
sealed record PremiumRoute(string Token, string VoiceId, Action<int> FreeLeft, IReadOnlyList<string> Also = null);
