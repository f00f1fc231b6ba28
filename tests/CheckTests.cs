/*
 * Runs the built program under mono with --check and expects exit code 0 and "ok" in the output
 * file. It also expects a PDF in the temp velvivel folder that qpdf opens with the sample user
 * password, reporting high-resolution printing not allowed.
 */
namespace VelviVel.Tests;

public class CheckTests
{
    [Fact]
    public void CheckWritesOkAndLeavesAFileQpdfOpens()
    {
        var output = Help.Temp("check.txt");
        var run = Help.Run("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "VelviVel.exe")}\" --check \"{output}\"");
        Assert.True(run.Code == 0, run.Output + File.ReadAllText(output));
        Assert.Equal("ok\n", File.ReadAllText(output));
        var left = Path.Combine(Path.GetTempPath(), "velvivel", "pypdf-check.pdf");
        var qpdf = Help.Run("qpdf", $"--show-encryption --password={PdfCheck.SamplePassword} \"{left}\"");
        Assert.Contains("Supplied password is user password", qpdf.Output);
        Assert.Contains("print high resolution: not allowed", qpdf.Output);
    }
}
