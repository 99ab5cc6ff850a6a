/*
 * Holds one layer's settings as bindable properties. Each setter stores the value in its backing
 * field and then calls NotifyPropertyChanged with the property's name, so observers are told of
 * every assignment, even one that repeats the current value.
 */
using SELLEVEX;
using System;
using System.Windows;
using System.Windows.Media.Animation;
namespace TilerEditor {
  public class TTilerLayer : NotifyPropertyChangedBase
  {
    private Guid fID;
    public Guid ID {
      get => fID;
      set { fID = value; NotifyPropertyChanged("ID"); }
    }
    private string fType;
    public string Type {
      get => fType;
      set { fType = value; NotifyPropertyChanged("Type"); }
    }
    private string fBin;
    public string Bin {
      get => fBin;
      set { fBin = value; NotifyPropertyChanged("Bin"); }
    }
    private string fCollection;
    public string Collection {
      get => fCollection;
      set { fCollection = value; NotifyPropertyChanged("Collection"); }
    }
    /// <summary>
    /// Extent is a plain public field rather than a property, so assigning it raises no change
    /// notification, unlike the other members here.
    /// </summary>
    public TWDExtent Extent;
    private string fField;
    public string Field {
      get => fField;
      set { fField = value; NotifyPropertyChanged("Field"); }
    }
    private string fProjection;
    public string Projection {
      get => fProjection;
      set { fProjection = value; NotifyPropertyChanged("Projection"); }
    }
    private string fURL;
    public string URL {
      get => fURL;
      set { fURL = value; NotifyPropertyChanged("URL"); }
    }
  }
}
