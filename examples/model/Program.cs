using System.Threading;
using SELLEVEX;

namespace model
{
  /// <summary>
  /// An example model: it joins model control through MCModel.RunModel on the bin given with
  /// -Bin=&lt;bin&gt; and calculates for -CalcSeconds (default 3) seconds at its start and each
  /// time state group 0 of its bin is unlocked; its instance is busy meanwhile.
  /// </summary>
  public class ExampleModel : MCModel
  {
    public ExampleModel()
    {
      OnStart = (aModel) =>
      {
        MCControl.OnGroup += (aControl, aID, aGroup, aNewOrChanged) =>
        {
          if (aGroup != null && aGroup.Group == 0 && aGroup.State == MCGroup.gsIdle && aGroup.Bin.Equals(Bin, System.StringComparison.OrdinalIgnoreCase))
            ArmUpdateTimer();
        };
        ArmUpdateTimer();
      };
      OnCalculate = (aModel) =>
      {
        Log.WriteLn("calculating");
        Thread.Sleep(StdIni.GetSetting("CalcSeconds", 3) * 1000);
        return true;
      };
      OnPublish = (aModel) => Log.WriteLn("calculated");
    }

    public static int Main(string[] args)
    {
      StdIni.CommandlineInitialize(args);
      return RunModel<ExampleModel>("example-model", V.VERSION, "world", "example");
    }
  }
}
