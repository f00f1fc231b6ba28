using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace VelviVel;

internal static class PdfGfx
{
    private static bool ready;

    /// <summary>
    /// Runs the font setup once per process; later calls return at once.
    /// </summary>
    public static void Prepare()
    {
        if (ready) return;
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        // Off Windows PDFsharp finds no font of its own; its failsafe resolver supplies one.
        GlobalFontSettings.FallbackFontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();
        ready = true;
    }

    public static XFont Font(double size)
    {
        Prepare();
        // Falls back to Arial when constructing the Segoe UI font throws.
        try { return new XFont("Segoe UI", size); }
        catch { return new XFont("Arial", size); }
    }

    public static bool FromTop = true;
}
