namespace mccontrol
{
  /// <summary>
  /// Parent node grouping setups of the same name.
  /// </summary>
  public class TreeNodeSetupCombined : TreeNodeBase
  {
    // this node is to combine multiple setups with the same name but different versions
    // this class has some automatic behavior to ensure that this single node automatically shows the child node with the setup version of which the last instance was started
    // this class is tightly coupled to TreeNodeSetup since this class uses the TreeNodeSetup.LastStarted property

    public TreeNodeSetup LastStartedSetup;

    public TreeNodeSetupCombined()
    {
    }

    public TreeNodeSetupCombined(TreeNodeBase aParent, int aMenuItems)
      : base(aParent, aMenuItems)
    {
    }
  }
}
