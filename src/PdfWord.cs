/*
 * Word text with its bounding box; Width and Height never drop below 4.
 */
namespace VelviVel;

internal sealed class PdfWord
{
    public string Text = "";
    public double Left;
    public double Bottom;
    public double Right;
    public double Top;

    public double Width => Math.Max(4, Right - Left);
    public double Height => Math.Max(4, Top - Bottom);
}
