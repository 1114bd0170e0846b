namespace Titan.Core;

/// <summary>TextSize is a percentage; 120 is the larger text, anything else the normal size.</summary>
public sealed record DisplayPreferences(bool Compact, int TextSize);
