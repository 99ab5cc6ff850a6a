namespace mccontrol
{
  /// <summary>
  /// Menu masks of the setup and instance tree nodes, the values the REST hub passes as literals:
  /// a setup group is MainWindow.MITC_TREE_NODE_COMBINED_SETUP, a setup MITC_TREE_NODE_SETUP, an
  /// instance MITC_NODE_INSTANCE.
  /// </summary>
  public enum TreeNodeImageList
  {
    Instance = MainWindow.MITC_NODE_INSTANCE,
    Setup = MainWindow.MITC_TREE_NODE_SETUP,
    SetupsGroup = MainWindow.MITC_TREE_NODE_COMBINED_SETUP
  }
}
