namespace SELLEVEX
{
  /// <summary>
  /// Desired states that tell an instance to end (MCInstance's DesiredState, as MCControl's
  /// StopInstance sets them).
  /// </summary>
  public static class TMCDesiredState
  {
    public const int mc_dsStop = MCInstance.msStopping;
    public const int mc_dsKill = MCInstance.msTerminated;
  }
}
