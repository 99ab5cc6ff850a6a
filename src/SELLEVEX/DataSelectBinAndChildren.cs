using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace SELLEVEX {
  public class DataSelectHub : DataSelectCheckable {
    /// <summary>
    /// DataSelect.xaml gives hubs their own template, with no check box and an open/edit/close
    /// menu.
    /// </summary>
    public DataSelectHub(bool? aChecked, string aHeader, DataSelectBase? aParent = null) : base(aChecked, aHeader, aParent) {}
  }

  public class DataSelectBinGroup : DataSelectCheckable {
    public DataSelectBinGroup(bool? aChecked, string aHeader, DataSelectBase? aParent = null) : base(aChecked, aHeader, aParent) {}

    // All bins in a bin-group have the SAME bin key, and since this defines our path
    // we must return the path of our parent that will actually have a unique path
    [NotNull] // Default to empty string if our parent is null
    public override string Path => fParent == null ? "" : fParent.Path;
  }

  public class DataSelectBin      : DataSelectCheckable {
    protected DataSelectCollections? fCollections;
    protected DataSelectKeyValueSets? fKeyValueSets;
    protected DataSelectMatrices? fMatrices;

    /// <summary>
    /// The three fixed sections start with the bin's own checked state. Each one goes through
    /// ReplaceChild, so it is linked and appended in this order: collections, key/value sets,
    /// matrices.
    /// </summary>
    public DataSelectBin(bool? aChecked, string aHeader, DataSelectBase? aParent = null) : base(aChecked, aHeader, aParent){
      Collections = new DataSelectCollections(aChecked, this);
      KeyValueSets = new DataSelectKeyValueSets(aChecked, this);
      Matrices = new DataSelectMatrices(aChecked, this);
    }

    public DataSelectCollections? Collections {
      get => fCollections;
      // Assigning replaces the old section in Children. The old one is unlinked, and the new one
      // is linked and added at the end.
      set => fCollections = ReplaceChild(fCollections, value) as DataSelectCollections;
    }

    public DataSelectKeyValueSets? KeyValueSets {
      get => fKeyValueSets;
      set => fKeyValueSets = ReplaceChild(fKeyValueSets, value) as DataSelectKeyValueSets;
    }

    public DataSelectMatrices? Matrices {
      get => fMatrices;
      set => fMatrices = ReplaceChild(fMatrices, value) as DataSelectMatrices;
    }
  }

  public class DataSelectCollections : DataSelectCheckable {
    /// <summary>
    /// Worked path: hub "H" gives "H". A bin group under it also gives "H". Bin "B" gives "H/B",
    /// this node gives "H/B/collections", and a collection "C" under it gives "H/B/collections/C".
    /// </summary>
    public DataSelectCollections(bool? aChecked, DataSelectBase? aParent = null, string aHeader = "collections") : base(aChecked, aHeader, aParent) {}

    // The flat data file has ONE slot dedicated to be the menu of ALL available collections
    // Hence, the path will always be {parent-path}/collections
    // This ASSUMES that bin-keys are unique, as if they are not this will break.
    public override string Path => ParentPath + "collections";
  }

  public class DataSelectCollection : DataSelectCheckable {
    public DataSelectCollection(bool? aChecked, string aHeader, DataSelectBase? aParent = null) : base(aChecked, aHeader, aParent) {}
  }

  public class DataSelectKeyValueSets : DataSelectCheckable {
    public DataSelectKeyValueSets(bool? aChecked, DataSelectBase? aParent = null, string aHeader = "key/value sets") : base(aChecked, aHeader, aParent) {}

    // The flat data file has ONE slot dedicated to be the menu of ALL available key-value sets
    // Hence, the path will always be {parent-path}/keyvaluesets
    // This ASSUMES that bin-keys are unique, as if they are not this will break.
    public override string Path => ParentPath + "keyvaluesets";
  }

  public class DataSelectKeyValueSet : DataSelectCheckable {
    public DataSelectKeyValueSet(bool? aChecked, string aHeader, DataSelectBase? aParent = null) : base(aChecked, aHeader, aParent) { }
  }

  public class DataSelectMatrices : DataSelectCheckable {
    public DataSelectMatrices(bool? aChecked, DataSelectBase? aParent = null, string aHeader = "matrices") : base(aChecked, aHeader, aParent) {}

    // The flat data file has ONE slot dedicated to be the menu of ALL available key/value matrices
    // Hence, the path will always be {parent-path}/matrices
    // This ASSUMES that bin-keys are unique, as if they are not this will break.
    public override string Path => ParentPath + "matrices";
  }

  public class DataSelectMatrix : DataSelectCheckable {
    public DataSelectMatrix(bool? aChecked, string aHeader, DataSelectBase? aParent = null) : base(aChecked, aHeader, aParent) {}
  }

  public class DataSelectAddHub : DataSelectBase {
    /// <summary>
    /// This is not checkable, so SetChecked and the parent recount skip it. Its own template shows
    /// no check box.
    /// </summary>
    public DataSelectAddHub(string aHeader = "Add new hub", DataSelectBase? aParent = null) : base(aHeader, aParent) {
      FontStyle = System.Windows.FontStyles.Italic;
    }
  }
}
