namespace ValsaRix.Player;

/// <summary>Modos de imagen, en el orden en que GeometryController los recorre.</summary>
public enum GeometryMode { Ajustar, Llenar, Zoom, Original }
