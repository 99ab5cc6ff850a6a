/*
 * Holds a display text, a selected flag and three plain string names, Hub, Bin and Element. Each
 * setter stores the value and then calls the base class's NotifyPropertyChanged with the property
 * name. The setters never compare with the old value, so every assignment triggers that call, even
 * an unchanged one.
 */
namespace storeeditor
{
    public class SelectableElement:SELLEVEX.NotifyPropertyChangedBase
    {   public string Text
        {   get{return fText;}
            set{fText=value;NotifyPropertyChanged("Text");}
        }
        public bool Selected
        {   get{return fSelected;}
            set{fSelected=value;NotifyPropertyChanged("Selected");}
        }
        public string Hub
        {   get{return fHub;}
            set{fHub=value;NotifyPropertyChanged("Hub");}
        }
        public string Bin
        {   get{return fBin;}
            set{fBin=value;NotifyPropertyChanged("Bin");}
        }
        public string Element
        {   get{return fElement;}
            set{fElement=value;NotifyPropertyChanged("Element");}
        }
        private string fText;
        private bool fSelected;
        private string fHub;
        private string fBin;
        private string fElement;
    }
}
