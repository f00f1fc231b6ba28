namespace VelviVel.Tests;

public class SmokeTests
{
    [Fact]
    public void CheckRuns() => PdfCheck.Run();
}
