/*
 * Holds the outcome of comparing one field of a collection, as described by the schema and by the
 * Excel source, together with the actions offered to the user for it. Each side keeps a key, a
 * type name and a wire type, and each value starts from a marker meaning not yet known: 0, an
 * empty string or 7. Merge folds a second result for the same field into this one and fills only
 * the values still at those markers. It also joins the action lists by action code and the model
 * name lists. ActionIndex points into PosibleActions, and ActionSorted turns that position back
 * into an action code.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Windows.Controls;

namespace schemaeditor
{
    public class TSchemaScanResult : INotifyPropertyChanged
    {
        public string Collection { get; set; }
        public string Field { get; set; }
        public string Source { get; set; }

        public uint FieldKeyInSchema { get; set; } = 0;
        public string FieldTypeInSchema { get; set; } = "";
        /// <summary>
        /// Merge treats 7 as the unset marker for both wire type properties, so a real value of 7
        /// would be overwritten.
        /// </summary>
        public uint FieldWireTypeInSchema { get; set; } = 7;

        public uint FieldKeyInExcel { get; set; } = 0;
        public string FieldTypeInExcel { get; set; } = "";
        public uint FieldWireTypeInExcel { get; set; } = 7;

        public string FieldOptionsInSchema { get; set; } = "";

        private string fFound = "";
        public string Found
        {
            get { return fFound; }
            set
            {
                fFound = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// -1 means no action is chosen, and ActionSorted then returns -1.
        /// </summary>
        private int fActionIndex = -1;
        public int ActionIndex
        {
            get { return fActionIndex; }
            set
            {
                fActionIndex = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the action code of the chosen entry, not its position. For example, with
        /// PosibleActions [("Add",3),("Skip",1)] and ActionIndex 1, it returns 1. ActionIndex must
        /// be below the list count, or the indexer throws.
        /// </summary>
        public int ActionSorted
        {
            get 
            {
                if (fActionIndex < 0) {
                    return -1;
                }
                return this.PosibleActions[fActionIndex].Action;
            }
        }


        /// <summary>
        /// A plain list, so adding actions raises no change notification.
        /// </summary>
        public List<TPosibleAction> PosibleActions { get; set; } = new List<TPosibleAction>();


        private string fResult;
        public string Result
        {
            get { return fResult; }
            set
            {
                fResult = value;
                NotifyPropertyChanged();
            }
        }

        private bool fChecked = false;
        public bool Checked
        {
            get { return fChecked; }
            set
            {
                fChecked = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Stays null until it is assigned or Merge copies names from another result that has them.
        /// </summary>
        public List<string> ModelNames;  // Names of messages in the source Excel sheets

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Duplicates are detected by action code only, so a later call with the same code but a
        /// different name is ignored and the first name is kept.
        /// </summary>
        public void AddPossibleAction(string aName, int aAction)
        {
            // No duplicities
            foreach (TPosibleAction lPosibleAction in this.PosibleActions)
            {
                if (lPosibleAction.Action == aAction) return;
            }
            this.PosibleActions.Add(new TPosibleAction(aName, aAction));
        }

        public void SetDefaultAction(int aDefaultActionIndex = 0)
        {
            // For example, with two actions a default of 0 selects index 0, while an empty list or
            // a default of 5 gives -1.
            this.ActionIndex = this.PosibleActions.Count > aDefaultActionIndex ? aDefaultActionIndex : -1;
        }

        // Very clumsy but works well
        public void Merge(TSchemaScanResult? aSchemaScanResult)
        {
            // A null argument leaves this result unchanged.
            if (aSchemaScanResult != null)
            {
                // Each value is taken from the other result only while this one still holds its
                // unset marker, so values already present here win.
                if (String.IsNullOrEmpty(this.FieldTypeInSchema)) this.FieldTypeInSchema = aSchemaScanResult.FieldTypeInSchema;
                if (this.FieldWireTypeInSchema == 7) this.FieldWireTypeInSchema = aSchemaScanResult.FieldWireTypeInSchema;
                if (this.FieldKeyInSchema == 0) this.FieldKeyInSchema = aSchemaScanResult.FieldKeyInSchema;

                if (String.IsNullOrEmpty(this.FieldTypeInExcel)) this.FieldTypeInExcel = aSchemaScanResult.FieldTypeInExcel;
                if (this.FieldWireTypeInExcel == 7) this.FieldWireTypeInExcel = aSchemaScanResult.FieldWireTypeInExcel;
                if (this.FieldKeyInExcel == 0) this.FieldKeyInExcel = aSchemaScanResult.FieldKeyInExcel;

                if (String.IsNullOrEmpty(this.Found)) this.Found = aSchemaScanResult.Found;

                // Actions whose code is missing here are appended in the other result's order, and
                // the same TPosibleAction objects are then shared by both results.
                foreach (TPosibleAction lPosibleAction in aSchemaScanResult.PosibleActions)
                {
                    bool lExists = false;
                    foreach (TPosibleAction lThisPosibleAction in this.PosibleActions)
                    {
                        if (lThisPosibleAction.Action == lPosibleAction.Action)
                        {
                            lExists = true;
                            break;
                        }
                    }
                    if (!lExists)
                    {
                        this.PosibleActions.Add(lPosibleAction);
                    }
                }

                // The choice is carried over by action code, because positions differ between the
                // two lists. For example, if the other list is [(A,2),(B,5)] with index 1 and this
                // list is [(C,5)], the code is 5 and the index found here is 0.
                if (this.ActionIndex == -1 && aSchemaScanResult.ActionIndex >= 0) this.ActionIndex = this.PosibleActions.FindIndex(a => a.Action == aSchemaScanResult.ActionSorted);

                // Forms a union of the two name lists that keeps the existing order and skips
                // names already present.
                if (aSchemaScanResult.ModelNames != null) 
                {
                    if (this.ModelNames == null)
                    {
                        this.ModelNames = new List<string>();
                    }

                    foreach (string lModelName in aSchemaScanResult.ModelNames)
                    {
                        if (!this.ModelNames.Contains(lModelName))
                        {
                            this.ModelNames.Add(lModelName);
                        }
                    }
                }


            }
        }



    }

    /// <summary>
    /// A display name paired with an integer action code. The code alone identifies the action when
    /// lists are checked for duplicates or merged.
    /// </summary>
    public class TPosibleAction : INotifyPropertyChanged
    {
        private string fName;
        private int fAction;
        public TPosibleAction(string aName, int aAction)
        {
            this.Name = aName;
            this.Action = aAction;
        }

        public string Name 
        {
            get { return fName; }
            set
            {
                fName = value;
                NotifyPropertyChanged();
            }
        }

        public int Action
        {
            get { return fAction; }
            set
            {
                fAction = value;
                NotifyPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
