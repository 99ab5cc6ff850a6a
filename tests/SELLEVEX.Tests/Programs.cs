using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// Starts the suite's programs, built beside the tests, as processes.
   /// </summary>
   public static class Programs
   {
      public static Process Start(string aProgram, params string[] aArgs)
      {
         ProcessStartInfo lStart = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
         lStart.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, aProgram + ".dll"));
         foreach (string lArg in aArgs)
            lStart.ArgumentList.Add(lArg);
         lStart.ArgumentList.Add("-NoLogFile");
         return Process.Start(lStart)!;
      }

      /// <summary>
      /// Runs a program to its end; returns its exit code, with its output in aOutput.
      /// </summary>
      public static int Run(out string aOutput, string aProgram, params string[] aArgs)
      {
         using Process lProcess = Start(aProgram, aArgs);
         string lError = "";
         lProcess.ErrorDataReceived += (s, e) => lError += e.Data + "\n";
         lProcess.BeginErrorReadLine();
         aOutput = lProcess.StandardOutput.ReadToEnd();
         Assert.True(lProcess.WaitForExit(120000), aProgram + " did not end");
         aOutput += lError;
         return lProcess.ExitCode;
      }
   }
}
