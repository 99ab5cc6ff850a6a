using System.Diagnostics;

namespace SELLEVEX
{
  /// <summary>
  /// Times a named piece of work from its creation to Done, which logs the time taken when asked.
  /// </summary>
  public class TimeThis
  {
    private readonly string fName;
    private readonly bool fLogMe;
    private readonly Stopwatch fStopwatch = Stopwatch.StartNew();

    public TimeThis(string aName, bool LogMe = false)
    {
      fName = aName;
      fLogMe = LogMe;
    }

    public double Done()
    {
      fStopwatch.Stop();
      if (fLogMe)
        Log.WriteLn($"{fName}: {fStopwatch.Elapsed.TotalSeconds:F3} s", LogLevel.llNormal);
      return fStopwatch.Elapsed.TotalMilliseconds;
    }
  }
}
