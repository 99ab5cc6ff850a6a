using System;
using System.Diagnostics;
using System.Threading;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// mcmon against the stand-in hub, with the example model as the instance it watches.
   /// </summary>
   public class McmonTests : IClassFixture<HubFixture>
   {
      private readonly HubFixture fHub;

      public McmonTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      private int Mcmon(out string aOutput, params string[] aSwitches)
      {
         string[] lArgs = new string[aSwitches.Length + 1];
         lArgs[0] = "-RemoteURI=" + fHub.URI;
         aSwitches.CopyTo(lArgs, 1);
         return Programs.Run(out aOutput, "mcmon", lArgs);
      }

      private MCGroup? Group0(string aBin)
      {
         MCControl lControl = new MCControl(fHub.Connect());
         lControl.Inquire();
         return lControl.FindGroup(aBin, 0)?.Item2;
      }

      /// <summary>
      /// Waits until aControl shows the bin's instance busy (aBusy) or no longer busy.
      /// </summary>
      private static void WaitForInstance(MCControl aControl, string aBin, bool aBusy)
      {
         Stopwatch lWatch = Stopwatch.StartNew();
         while ((aControl.CountInstancesOnBin(aBin, MCInstance.msBusy) > 0) != aBusy)
         {
            Assert.True(lWatch.ElapsedMilliseconds < 30000, "the model did not become " + (aBusy ? "busy" : "ready"));
            Thread.Sleep(20);
         }
      }

      [Fact]
      public void DumpStateGroupsWaitForReadyAndStopTheExampleModel()
      {
         string lBin = "mcmon" + Guid.NewGuid().ToString("N").Substring(0, 6);
         using Process lModel = Programs.Start("model", "-RemoteURI=" + fHub.URI, "-Bin=" + lBin, "-Docker", "-CalcSeconds=4");
         try
         {
            Assert.Equal(0, Mcmon(out string lOutput, "-w1:" + lBin, "-wt:60000"));
            Assert.Equal(0, Mcmon(out lOutput, "-d"));
            Assert.Contains("example-model*", lOutput);
            Assert.Contains("bin:          " + lBin, lOutput);

            // the model's first calculation, at its start
            MCControl lControl = new MCControl(fHub.Connect());
            lControl.Inquire();
            WaitForInstance(lControl, lBin, true);
            WaitForInstance(lControl, lBin, false);

            Assert.Equal(0, Mcmon(out lOutput, "-sgl:" + lBin));
            Assert.Equal(MCGroup.gsLock, Group0(lBin)!.State);
            // the unlock makes the model calculate again: -wr returns when it is ready again
            Assert.Equal(0, Mcmon(out lOutput, "-sgu:" + lBin));
            Assert.Equal(MCGroup.gsIdle, Group0(lBin)!.State);
            WaitForInstance(lControl, lBin, true);
            Assert.Equal(0, Mcmon(out lOutput, "-wr:" + lBin, "-wt:60000"));
            Assert.Equal(0, lControl.CountInstancesOnBin(lBin, MCInstance.msBusy));
            // -wsr unlocks a locked group itself, and returns once the model has been busy and is ready
            Assert.Equal(0, Mcmon(out lOutput, "-sgl:" + lBin));
            Assert.Equal(0, Mcmon(out lOutput, "-wsr:" + lBin, "-wt:60000"));
            Assert.Equal((MCGroup.gsIdle, 0), (Group0(lBin)!.State, lControl.CountInstancesOnBin(lBin, MCInstance.msBusy)));
            Assert.Equal(0, Mcmon(out lOutput, "-sgd:" + lBin));
            Assert.Null(Group0(lBin));

            Assert.Equal(0, Mcmon(out lOutput, "-sb:" + lBin));
            Assert.True(lModel.WaitForExit(30000), "the model did not stop");
         }
         finally
         {
            if (!lModel.HasExited)
               lModel.Kill();
         }
      }

      /// <summary>
      /// A model whose calculation reaches the model's lock; the test takes that lock to wait
      /// for the calculation's task to end.
      /// </summary>
      private class FailingModel : MCModel
      {
         public object CalculationLock => fCalculationLock;
      }

      [Fact]
      public void AModelWhoseCalculationFailsDoesNotPublish()
      {
         string lBin = "mcfail" + Guid.NewGuid().ToString("N").Substring(0, 6);
         FailingModel lModel = new FailingModel();
         int lCalculations = 0;
         bool lPublished = false;
         lModel.OnCalculate = (aModel) => { Interlocked.Increment(ref lCalculations); return false; };
         lModel.OnPublish = (aModel) => lPublished = true;
         lModel.Init(fHub.Connect("failmodel"), lBin, TWDData.BinName2BaseBinName(lBin), "", 0, true);
         lModel.Start();
         try
         {
            lModel.ArmUpdateTimer();
            Stopwatch lWatch = Stopwatch.StartNew();
            while (Volatile.Read(ref lCalculations) == 0)
            {
               Assert.True(lWatch.ElapsedMilliseconds < 30000, "the model did not calculate");
               Thread.Sleep(20);
            }
            // the calculation runs under the lock, and a publish would follow it there
            lock (lModel.CalculationLock) { }
            Assert.False(lPublished);
         }
         finally
         {
            lModel.Stop();
         }
      }

      [Fact]
      public void SwitchesWithoutABinExit2()
      {
         foreach (string lSwitch in new[] { "-sgl", "-w1", "-wr", "-sb" })
            Assert.Equal(2, Mcmon(out _, lSwitch));
      }
   }
}
