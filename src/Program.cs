namespace VelviVel;

static class Program
{
  [STAThread]
  static void Main(string[] args)
  {
    // "--check [file]" runs PdfCheck without a window. It writes "ok" or the failing stage and
    // exception, and exits with 1 on failure.
    if (args.Length > 0 && args[0] == "--check")
    {
      var file = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "velvivel-check.txt");
      try { PdfCheck.Run(); File.WriteAllText(file, "ok\n"); }
      catch (Exception ex) { File.WriteAllText(file, "fail " + PdfCheck.Stage + " " + ex.GetType().Name + " " + ex.Message + "\n"); Environment.ExitCode = 1; }
      return;
    }
    ApplicationConfiguration.Initialize();
    Application.Run(new MainForm());
  }
}
