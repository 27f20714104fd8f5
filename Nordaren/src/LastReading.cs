using System;

namespace Nordaren;

/// <summary>What the app read last time.</summary>
internal sealed record LastReading(DateTime Date, string AppName, string Mode, string Origin, string FirstSentence);
