namespace SELLEVEX
{
  /// <summary>
  /// The flags a model's instance requests from its state manager group (MCInstance's
  /// StateGroupRequested).
  /// </summary>
  public static class TMCStateMgrInstanceState
  {
    public const int mc_siReady = MCInstance.smsRequestCalculation;
    public const int mc_siDone = 2;
    public const int mc_siCalculated = MCInstance.smsRequestPublishing;
  }
}
