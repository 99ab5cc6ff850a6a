namespace SELLEVEX
{
  public static class TMCSetupState
  {
    /// <summary>
    /// The state a manually started instance is added with.
    /// </summary>
    public const int mc_sssToBeDefined_deprecated = MCInstance.msInitializing;
  }
}
