namespace Stormbreak.Game.Presentation;

/// <summary>Which falling particle the precipitation overlay uses for a band.</summary>
public enum Precip { Rain, Snow, Sand, Ash }
