namespace storeeditor
{
    /// <summary>
    /// A bin in the SelectBinsToCleanupWindow: its name and whether it is to be removed.
    /// </summary>
    public class CleanupWindowBin : SELLEVEX.NotifyPropertyChangedBase
    {
        private string fName;
        private bool fSelected;
        public string Name { get => fName; set { fName = value; NotifyPropertyChanged("Name"); } }
        public bool Selected { get => fSelected; set { fSelected = value; NotifyPropertyChanged("Selected"); } }
    }
}
