/*
 * Holds one model's identifying and status values as bindable properties. Each setter writes its
 * backing field before raising NotifyPropertyChanged, so a listener that reads the property on
 * notification sees the new value.
 */
using SELLEVEX;
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace TilerEditor {
  public class TTilerModel : NotifyPropertyChangedBase
  {
    private Guid fID;
    public Guid ID {
      get => fID;
      // The string passed must match the property name exactly; renaming the property without
      // updating it leaves listeners that match on the name unaware of changes.
      set { fID = value; NotifyPropertyChanged("ID"); }
    }
    private string fName;
    public string Name {
      get => fName;
      set { fName = value; NotifyPropertyChanged("Name"); }
    }
    private string fVersion;
    public string Version {
      get => fVersion;
      set { fVersion = value; NotifyPropertyChanged("Version"); }
    }
    private string fState;
    public string State {
      get => fState;
      set { fState = value; NotifyPropertyChanged("State"); }
    }
    private string fNode;
    public string Node {
      get => fNode;
      set { fNode = value; NotifyPropertyChanged("Node"); }
    }
    private string fBin;
    public string Bin {
      get => fBin;
      set { fBin = value; NotifyPropertyChanged("Bin"); }
    }
  }
}
