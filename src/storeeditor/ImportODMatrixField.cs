/*
 * Holds one selectable field in the matrix import list; each setter raises a change through
 * NotifyPropertyChangedBase so bound check boxes and columns update.
 */
using SELLEVEX;

namespace storeeditor
{
  public class ImportODMatrixField : NotifyPropertyChangedBase
  {
    string fName = "";
    string ftype = "";
    uint fKey = 0;
    /// <summary>
    /// New fields start checked, matching the scans that add them.
    /// </summary>
    bool fIsChecked = true;

    public string Name
    {
      get => fName;
      set
      {
        fName = value;
        NotifyPropertyChanged();
      }
    }

    public string Type
    {
      get => ftype;
      set
      {
        ftype = value;
        NotifyPropertyChanged();
      }
    }

    public uint Key
    {
      get => fKey;
      set
      {
        fKey = value;
        NotifyPropertyChanged();
      }
    }

    public bool IsChecked
    {
      get => fIsChecked;
      set
      {
        fIsChecked = value;
        NotifyPropertyChanged();
      }
    }
    
    public ImportODMatrixField() { }
    }
}
