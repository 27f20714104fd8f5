namespace Nordaren.Core;

/// <summary>A handle wrapping whatever object stands for a source; its value may be null.</summary>
public sealed class SourceHandle(object? value) { public object? Value { get; } = value; }
