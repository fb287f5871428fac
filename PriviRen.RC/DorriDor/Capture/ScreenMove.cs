namespace DorriDor.Capture;

/// <summary>A move of the screen from one desktop to another.</summary>
internal sealed record ScreenMove(string? From, string? To);
