namespace SELLEVEX
{
  public static class TMCInstanceState
  {
    /// <summary>
    /// The state group a manually started instance is added with: none.
    /// </summary>
    public const int mc_isAsClientDemands_deprecated = -1;
  }
}
