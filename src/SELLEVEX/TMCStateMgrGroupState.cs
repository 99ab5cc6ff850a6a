namespace SELLEVEX
{
  /// <summary>
  /// The states of a state manager group as an instance sees them (MCInstance's StateGroupState).
  /// </summary>
  public static class TMCStateMgrGroupState
  {
    public const int mc_sgsNoStateMgr = -1;
    public const int mc_sgsReady = MCGroup.gsIdle;
    public const int mc_sgsCalculate = MCGroup.gsCalculate;
    public const int mc_sgsPublish = MCGroup.gsPublish;
  }
}
