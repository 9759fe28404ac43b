/*
 * Works out the drawn size of a video on its surface from the current geometry mode and zoom
 * factor. Next cycles through the modes, SetZoom keeps zoom within the constants, and Compute
 * applies both to a video size and a surface size.
 */
namespace ValsaRix.Player;

/// <summary>Calcula el tamaño de dibujado del video sobre el lienzo según el modo de geometría y el zoom.</summary>
public sealed class GeometryController
{
    public const double MinZoom = 1.0;
    public const double MaxZoom = 2.0;

    public GeometryMode Mode { get; private set; } = GeometryMode.Ajustar;
    /// <summary>
    /// The default of 1.15 lies inside the MinZoom–MaxZoom range, and ResetForNewSession restores
    /// it.
    /// </summary>
    public double Zoom { get; private set; } = 1.15;

    public void ResetForNewSession()
    {
        Mode = GeometryMode.Ajustar;
        Zoom = 1.15;
    }

    public GeometryMode Next()
    {
        // The cycle runs Ajustar → Llenar → Zoom → Original and back to Ajustar. Any other value
        // also returns to Ajustar.
        Mode = Mode switch
        {
            GeometryMode.Ajustar => GeometryMode.Llenar,
            GeometryMode.Llenar => GeometryMode.Zoom,
            GeometryMode.Zoom => GeometryMode.Original,
            _ => GeometryMode.Ajustar
        };
        return Mode;
    }

    public void SetMode(GeometryMode mode)
    {
        Mode = mode;
    }

    public void SetZoom(double zoom)
    {
        // For example, 3.0 becomes 2.0 and 0.5 becomes 1.0.
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
    }

    public (double Width, double Height) Compute(
        double videoWidth,
        double videoHeight,
        double surfaceWidth,
        double surfaceHeight)
    {
        // Any zero or negative dimension returns the surface size unchanged, which also avoids
        // dividing by zero.
        if (videoWidth <= 0 || videoHeight <= 0 || surfaceWidth <= 0 || surfaceHeight <= 0)
        {
            return (surfaceWidth, surfaceHeight);
        }

        var widthScale = surfaceWidth / videoWidth;
        var heightScale = surfaceHeight / videoHeight;
        // For a 1920×1080 video on a 1280×1024 surface, the scales are 0.667 and 0.948. Ajustar
        // gives 1280×720, Llenar gives about 1820×1024, Zoom at 1.15 gives 1472×828, and Original
        // gives 1920×1080.
        var scale = Mode switch
        {
            GeometryMode.Ajustar => Math.Min(widthScale, heightScale),
            GeometryMode.Llenar => Math.Max(widthScale, heightScale),
            GeometryMode.Zoom => Math.Min(widthScale, heightScale) * Zoom,
            GeometryMode.Original => 1.0,
            _ => Math.Min(widthScale, heightScale)
        };

        return (videoWidth * scale, videoHeight * scale);
    }
}
