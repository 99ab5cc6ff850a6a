/*
 * Holds origin-destination matrices in memory, one per named dimension, built from a
 * TWDCollectionExt whose object IDs pack a from zone and a to zone into a Guid. ODMatrix3 installs
 * object handlers and per-field callbacks on its collection before calling Inquire. Objects the
 * collection reports become cells in a two-level dictionary keyed first by from zone, then by to
 * zone, and each one widens the matrix's zone bounds. ODValue3 holds one cell's figures and writes
 * changes through the collection under static field keys. ODCursor3 steps or jumps through the
 * rectangle those bounds span, holding the collection's object lock, and ODCollection3 and
 * ODMatrixTypeChecker cache matrices and type numbers.
 */
using System;
using System.Collections.Generic;

namespace SELLEVEX {
    /// <summary>
    /// One matrix cell with eight doubles; the collection addresses it by a Guid built with
    /// CreateID.
    /// </summary>
    public class ODValue3 {
        /// <summary>
        /// Field keys returned by Register_field_double. They are static, so each RegisterFields
        /// call replaces them and every ODValue3 uses the keys from the latest registration.
        /// </summary>
        public static uint KeyReferenceTrips { get; private set; }
        public static uint KeyReferenceTravelTime { get; private set; }
        public static uint KeyReferenceTravelDistance { get; private set; }
        public static uint KeyTravelTime { get; private set; }
        public static uint KeyTravelDistance { get; private set; }
        public static uint KeyDeltaTripsModalSplit { get; private set; }
        public static uint KeyDeltaTripsDemand { get; private set; }
        public static uint KeyDeltaTripsNewMM { get; private set; }

        public double ReferenceTrips;
        public double ReferenceTravelTime;
        public double ReferenceTravelDistance;
        public double TravelTime;
        public double TravelDistance;
        public double DeltaTripsModalSplit;
        public double DeltaTripsDemand;
        public double DeltaTripsNewMM;

        public ODValue3() { }
        public ODValue3(ODValue3 aValue) {
            Copy(aValue);
        }

        /// <summary>
        /// A cell counts as filled when either reference figure is non-zero. A NaN also passes,
        /// because NaN != 0 is true.
        /// </summary>
        public bool IsValid() {
            return ReferenceTrips != 0 || ReferenceTravelTime != 0;
        }

        /// <summary>
        /// Each setter passes its key and a ref to its own field to the collection's SetValue, then
        /// echoes the value so it can be used inline in an expression.
        /// </summary>
        public double SetReferenceTrips(TWDCollectionExt<ODValue3> aCollection, Guid aID, double aValue) {
            aCollection.SetValue(aID, KeyReferenceTrips, ref ReferenceTrips, aValue);
            return aValue;
        }

        public double SetReferenceTravelTime(TWDCollectionExt<ODValue3> aCollection, Guid aID, double aValue) {
            aCollection.SetValue(aID, KeyReferenceTravelTime, ref ReferenceTravelTime, aValue);
            return aValue;
        }

        public double SetReferenceTravelDistance(TWDCollectionExt<ODValue3> aCollection, Guid aID, double aValue) {
            aCollection.SetValue(aID, KeyReferenceTravelDistance, ref ReferenceTravelDistance, aValue);
            return aValue;
        }

        public double SetTravelTime(TWDCollectionExt<ODValue3> aCollection, Guid aID, double aValue) {
            aCollection.SetValue(aID, KeyTravelTime, ref TravelTime, aValue);
            return aValue;
        }

        public double SetTravelDistance(TWDCollectionExt<ODValue3> aCollection, Guid aID, double aValue) {
            aCollection.SetValue(aID, KeyTravelDistance, ref TravelDistance, aValue);
            return aValue;
        }

        public double SetDeltaTripsModalSplit(TWDCollectionExt<ODValue3> aCollection, Guid aID, double aValue) {
            aCollection.SetValue(aID, KeyDeltaTripsModalSplit, ref DeltaTripsModalSplit, aValue);
            return aValue;
        }

        public double SetDeltaTripsDemand(TWDCollectionExt<ODValue3> aCollection, Guid aID, double aValue) {
            aCollection.SetValue(aID, KeyDeltaTripsDemand, ref DeltaTripsDemand, aValue);
            return aValue;
        }

        public double SetDeltaTripsNewMM(TWDCollectionExt<ODValue3> aCollection, Guid aID, double aValue) {
            aCollection.SetValue(aID, KeyDeltaTripsNewMM, ref DeltaTripsNewMM, aValue);
            return aValue;
        }

        public void Copy(ODValue3 aValue) {
            ReferenceTrips = aValue.ReferenceTrips;
            ReferenceTravelTime = aValue.ReferenceTravelTime;
            ReferenceTravelDistance = aValue.ReferenceTravelDistance;
            TravelTime = aValue.TravelTime;
            TravelDistance = aValue.TravelDistance;
            DeltaTripsModalSplit = aValue.DeltaTripsModalSplit;
            DeltaTripsDemand = aValue.DeltaTripsDemand;
            DeltaTripsNewMM = aValue.DeltaTripsNewMM;
        }

        /// <summary>
        /// Calls a setter only for fields whose exact double value differs from aValue, unless
        /// aForce is set. A NaN field never equals itself, so it is always written. For example, if
        /// only TravelTime changes from 10 to 12, only SetTravelTime runs.
        /// </summary>
        public void Update(TWDCollectionExt<ODValue3> aCollection, Guid aID, ODValue3 aValue, bool aForce = false) {
            if (ReferenceTrips != aValue.ReferenceTrips || aForce) SetReferenceTrips(aCollection, aID, aValue.ReferenceTrips);
            if (ReferenceTravelTime != aValue.ReferenceTravelTime || aForce) SetReferenceTravelTime(aCollection, aID, aValue.ReferenceTravelTime);
            if (ReferenceTravelDistance != aValue.ReferenceTravelDistance || aForce) SetReferenceTravelDistance(aCollection, aID, aValue.ReferenceTravelDistance);
            if (TravelTime != aValue.TravelTime || aForce) SetTravelTime(aCollection, aID, aValue.TravelTime);
            if (TravelDistance != aValue.TravelDistance || aForce) SetTravelDistance(aCollection, aID, aValue.TravelDistance);
            if (DeltaTripsModalSplit != aValue.DeltaTripsModalSplit || aForce) SetDeltaTripsModalSplit(aCollection, aID, aValue.DeltaTripsModalSplit);
            if (DeltaTripsDemand != aValue.DeltaTripsDemand || aForce) SetDeltaTripsDemand(aCollection, aID, aValue.DeltaTripsDemand);
            if (DeltaTripsNewMM != aValue.DeltaTripsNewMM || aForce) SetDeltaTripsNewMM(aCollection, aID, aValue.DeltaTripsNewMM);
        }

        /// <summary>
        /// Registers all eight fields by name and keeps the returned keys. Each callback reports
        /// the change to the owning matrix, then stores the value on the cell.
        /// </summary>
        public static void RegisterFields(ODMatrix3 aMatrix, TWDCollectionExt<ODValue3> Collection) {
            // HandleFieldUpdate runs before the assignment. An OnRemoteUpdate handler therefore
            // still sees the old value in aObject and gets the new one as aValue.
            KeyReferenceTrips = Collection.Register_field_double("ReferenceTrips", (aID, aObject, aKey, aTimeStamp, aValue) => { aMatrix.HandleFieldUpdate(aID, aObject, aKey, aValue); aObject.ReferenceTrips = aValue; });
            KeyReferenceTravelTime = Collection.Register_field_double("ReferenceTravelTime", (aID, aObject, aKey, aTimeStamp, aValue) => { aMatrix.HandleFieldUpdate(aID, aObject, aKey, aValue); aObject.ReferenceTravelTime = aValue; });
            KeyReferenceTravelDistance = Collection.Register_field_double("ReferenceTravelDistance", (aID, aObject, aKey, aTimeStamp, aValue) => { aMatrix.HandleFieldUpdate(aID, aObject, aKey, aValue); aObject.ReferenceTravelDistance = aValue; });
            KeyTravelTime = Collection.Register_field_double("TravelTime", (aID, aObject, aKey, aTimeStamp, aValue) => { aMatrix.HandleFieldUpdate(aID, aObject, aKey, aValue); aObject.TravelTime = aValue; });
            KeyTravelDistance = Collection.Register_field_double("TravelDistance", (aID, aObject, aKey, aTimeStamp, aValue) => { aMatrix.HandleFieldUpdate(aID, aObject, aKey, aValue); aObject.TravelDistance = aValue; });
            KeyDeltaTripsModalSplit = Collection.Register_field_double("DeltaTripsModalSplit", (aID, aObject, aKey, aTimeStamp, aValue) => { aMatrix.HandleFieldUpdate(aID, aObject, aKey, aValue); aObject.DeltaTripsModalSplit = aValue; });
            KeyDeltaTripsDemand = Collection.Register_field_double("DeltaTripsDemand", (aID, aObject, aKey, aTimeStamp, aValue) => { aMatrix.HandleFieldUpdate(aID, aObject, aKey, aValue); aObject.DeltaTripsDemand = aValue; });
            KeyDeltaTripsNewMM = Collection.Register_field_double("DeltaTripsNewMM", (aID, aObject, aKey, aTimeStamp, aValue) => { aMatrix.HandleFieldUpdate(aID, aObject, aKey, aValue); aObject.DeltaTripsNewMM = aValue; });
        }

        /// <summary>
        /// Packs the from zone into Data1, the high 16 bits of the to zone into Data2 and the low
        /// 16 bits into Data3, with the last byte set to 1. For example, from 12 to 70000 (0x11170)
        /// gives Data1 12, Data2 1 and Data3 0x1170.
        /// </summary>
        public static Guid CreateID(int aFromZone, int aToZone) {
            return new Guid(aFromZone, unchecked((short)(aToZone >> 16)), unchecked((short)aToZone), 0, 0, 0, 0, 0, 0, 0, 1);
        }

        /// <summary>
        /// Reads back the pieces CreateID packs: Data1 becomes the from zone, and Data2 shifted
        /// left 16 and ORed with Data3 becomes the to zone.
        /// </summary>
        public static void FromID(Guid aID, ref int aFromZone, ref int aToZone) {
            GuidMembers g = new GuidMembers(aID);
            aFromZone = unchecked((int)g.Data1);
            aToZone = unchecked((g.Data2 << 16) | g.Data3);
        }

        public static int FromZoneFromID(Guid aID) {
            return unchecked((int)new GuidMembers(aID).Data1);
        }

        public static int ToZoneFromID(Guid aID) {
            GuidMembers g = new GuidMembers(aID);
            return unchecked((g.Data2 << 16) | g.Data3);
        }
    }

    /// <summary>
    /// One dimension of a named OD set, backed by the collection "{name}.d{dimension}". Cells and
    /// bounds change only through the collection handlers and the _NoLock helpers. The helpers'
    /// callers in this document take Collection.ObjectsLock first.
    /// </summary>
    public class ODMatrix3 {
        public readonly TWDCollectionExt<ODValue3> Collection;
        public readonly string Name;
        /// <summary>
        /// Called with dimension, from zone, to zone, cell, field key and new value whenever a
        /// registered field callback fires.
        /// </summary>
        public Action<int, int, int, ODValue3, uint, double> OnRemoteUpdate;

        public static bool IsODMatrix(TWDBin aBin, string aName, int aDimension) {
            return aBin.CollectionExists(GetODMatrixCollectionName(aName, aDimension));
        }

        public static string GetODMatrixCollectionName(string aName, int aDimension) {
            // For example, name "trips" and dimension 3 give "trips.d3".
            return $"{aName}.d{aDimension}";
        }

        /// <summary>
        /// Sparse storage: a missing row or missing cell means no object for that zone pair. Rows
        /// can stay in place with no cells after erasures.
        /// </summary>
        public readonly Dictionary<int, Dictionary<int, ODValue3>> Cells = new Dictionary<int, Dictionary<int, ODValue3>>();
        public readonly int Dimension = -1;
        /// <summary>
        /// -1 marks bounds that are not yet set. AdjustMinMax also treats -1 as "no zone", so zone
        /// -1 never enters the bounds.
        /// </summary>
        private int fMinFromZone = -1;
        private int fMaxFromZone = -1;
        private int fMinToZone = -1;
        private int fMaxToZone = -1;

        public ODMatrix3(TWDBin aBin, string aName, int aDimension) {
            Name = aName;
            Dimension = aDimension;
            Collection = aBin.GetCollectionExt<ODValue3>(GetODMatrixCollectionName(aName, aDimension));
            // For each object ID the collection reports, the handler decodes the zones, widens the
            // bounds and returns the cell, creating it if needed, as the object to fill.
            Collection.OnObject = (TWDCollectionExt<ODValue3> aCollection, Guid aID, string aClassName) => {
                int zf = -1, zt = -1;
                ODValue3.FromID(aID, ref zf, ref zt);
                AdjustMinMax(zf, zt);
                return FindCell_NoLock(zf, zt, true);
            };
            // Removes the cell for a vanished ID but leaves its row and the current bounds as they
            // are.
            Collection.OnNoObject = (TWDCollectionExt<ODValue3> aCollection, Guid aID) => {
                int zf = -1, zt = -1;
                ODValue3.FromID(aID, ref zf, ref zt);
                EraseCell_NoLock(zf, zt);
            };
            // The field keys and callbacks are registered, and both handlers are set, before
            // Inquire is called.
            ODValue3.RegisterFields(this, Collection);
            Collection.Inquire();
        }

        public bool IsEmpty { get { return Cells.Count == 0; } }
        public int MinFromZone { get { return fMinFromZone; } }
        public int MaxFromZone { get { return fMaxFromZone; } }
        public int MinToZone { get { return fMinToZone; } }
        public int MaxToZone { get { return fMaxToZone; } }

        /// <summary>
        /// The range is inclusive on both axes. While the bounds are still -1, only (-1, -1)
        /// passes.
        /// </summary>
        public bool InMinMaxZone(int aFromZone, int aToZone) {
            if (fMinFromZone > aFromZone || aFromZone > fMaxFromZone) return false;
            return fMinToZone <= aToZone && aToZone <= fMaxToZone;
        }

        /// <summary>
        /// Either argument may be -1 to update only the other axis. For example, with empty bounds,
        /// (5,7) sets from 5..5 and to 7..7; a later (3,9) gives from 3..5 and to 7..9.
        /// </summary>
        public void AdjustMinMax(int aFromZone, int aToZone) {
            if (aFromZone != -1) {
                if (fMinFromZone == -1) {
                    fMinFromZone = aFromZone;
                    fMaxFromZone = aFromZone;
                }
                else {
                    if (fMinFromZone > aFromZone) fMinFromZone = aFromZone;
                    if (fMaxFromZone < aFromZone) fMaxFromZone = aFromZone;
                }
            }
            if (aToZone != -1) {
                if (fMinToZone == -1) {
                    fMinToZone = aToZone;
                    fMaxToZone = aToZone;
                }
                else {
                    if (fMinToZone > aToZone) fMinToZone = aToZone;
                    if (fMaxToZone < aToZone) fMaxToZone = aToZone;
                }
            }
        }

        /// <summary>
        /// Feeds every existing row key and cell key through AdjustMinMax without resetting the
        /// bounds first. It can therefore only widen them, never shrink them after erasures.
        /// </summary>
        public void RecalcMinMax() {
            lock (Collection.ObjectsLock) {
                foreach (var row in Cells) {
                    AdjustMinMax(row.Key, -1);
                    foreach (var cell in row.Value) {
                        AdjustMinMax(-1, cell.Key);
                    }
                }
            }
        }

        /// <summary>
        /// With aForce, any missing row and cell are created and stored. Without it, the result is
        /// a new detached ODValue3 when the row is missing, but null when the row exists and the
        /// cell does not, so callers must handle both.
        /// </summary>
        public ODValue3 GetValue(int aFromZone, int aToZone, bool aForce) {
            lock (Collection.ObjectsLock) {
                Dictionary<int, ODValue3> row = FindRow_NoLock(aFromZone, aForce);
                if (row != null) return FindCell_NoLock(row, aToZone, aForce);
                else return new ODValue3();
            }
        }

        /// <summary>
        /// The lock is held for the whole walk. A callback that adds or removes cells changes the
        /// dictionaries being enumerated, and Dictionary enumeration then throws.
        /// </summary>
        public void ForEach(Action<int, int, ODValue3> aCallback) {
            lock (Collection.ObjectsLock) {
                foreach (var row in Cells) {
                    foreach (var cell in row.Value) {
                        aCallback(row.Key, cell.Key, cell.Value);
                    }
                }
            }
        }

        public void ForEachFromZone(Action<int> aCallback) {
            lock (Collection.ObjectsLock) {
                foreach (var row in Cells) {
                    aCallback(row.Key);
                }
            }
        }

        public void Commit() {
            Collection.Commit();
        }

        /// <summary>
        /// Returns null for a missing row unless aForce is set, in which case an empty row is added
        /// to Cells.
        /// </summary>
        internal Dictionary<int, ODValue3> FindRow_NoLock(int aFromZone, bool aForce) {
            Dictionary<int, ODValue3> row;
            if (!Cells.TryGetValue(aFromZone, out row)) {
                if (aForce) {
                    row = new Dictionary<int, ODValue3>();
                    Cells[aFromZone] = row;
                } else row = null;
            }
            return row;
        }
        internal ODValue3 FindCell_NoLock(int aFromZone, int aToZone, bool aForce) {
            Dictionary<int, ODValue3> row = FindRow_NoLock(aFromZone, aForce);
            if (row != null) return FindCell_NoLock(row, aToZone, aForce);
            else return new ODValue3();
        }
        /// <summary>
        /// Same contract one level down: null for a missing cell, or a new cell stored in the row
        /// when aForce is set.
        /// </summary>
        internal static ODValue3 FindCell_NoLock(Dictionary<int, ODValue3> aRow, int aToZone, bool aForce) {
            ODValue3 cell;
            if (!aRow.TryGetValue(aToZone, out cell)) {
                if (aForce) {
                    cell = new ODValue3();
                    aRow[aToZone] = cell;
                } else cell = null;
            }
            return cell;
        }
        /// <summary>
        /// Reports false when the row or the cell is missing. An emptied row is kept, so IsEmpty
        /// stays false.
        /// </summary>
        internal bool EraseCell_NoLock(int aFromZone, int aToZone) {
            Dictionary<int, ODValue3> row = FindRow_NoLock(aFromZone, false);
            return (row != null) && EraseCell_NoLock(row, aToZone);
        }
        internal static bool EraseCell_NoLock(Dictionary<int, ODValue3> aRow, int aToZone) {
            return aRow.Remove(aToZone);
        }

        /// <summary>
        /// The ID is decoded only when a handler is attached.
        /// </summary>
        internal void HandleFieldUpdate(Guid aID, ODValue3 aObject, uint aKey, double aNewValue) {
            if (OnRemoteUpdate != null) {
                int fromZone = -1, toZone = -1;
                ODValue3.FromID(aID, ref fromZone, ref toZone);
                OnRemoteUpdate(Dimension, fromZone, toZone, aObject, aKey, aNewValue);
            }
        }
    }

    /// <summary>
    /// A position within one matrix. row, toZone, value and id are kept together so that the link
    /// setters can add or remove the cell at the current position.
    /// </summary>
    public class ODCursor3 {
        public ODMatrix3 matrix;
        public TWDCollectionExt<ODValue3> collection;
        public Dictionary<int, ODValue3> row;
        public Guid id;
        public ODValue3 value;

        public int fromZone = -1;
        public int toZone = -1;

        /// <summary>
        /// True when value is the cell stored in row at toZone, false when there is no such cell or
        /// value is a detached copy.
        /// </summary>
        private bool fIsLinked;

        /// <summary>
        /// Starts on the first from zone, creating that row if it is absent. Setting toZone to -1
        /// makes FindValue_NoLock see a changed zone and load the cell at MinToZone, which may be
        /// null.
        /// </summary>
        public ODCursor3(ODMatrix3 aMatrix) {
            matrix = aMatrix;
            collection = aMatrix.Collection;
            fromZone = aMatrix.MinFromZone;
            lock (collection.ObjectsLock) {
                row = aMatrix.FindRow_NoLock(fromZone, true);
                toZone = -1;
                value = FindValue_NoLock(aMatrix.MinToZone, false);
                // The id is built after FindValue_NoLock has updated toZone, so it names the new
                // position.
                id = ODValue3.CreateID(fromZone, toZone);
            }
        }

        /// <summary>
        /// Walks row-major over the full bounding rectangle, including pairs with no cell, where
        /// value is null and IsLinked is false. For example, with to bounds 2..4, position (7,4)
        /// moves to (8,2).
        /// </summary>
        public bool Next() {
            lock (collection.ObjectsLock) {
                if (toZone < matrix.MaxToZone) {
                    value = FindValue_NoLock(toZone + 1, false);
                    id = ODValue3.CreateID(fromZone, toZone);
                    return true;
                } else if (fromZone < matrix.MaxFromZone) {
                    fromZone++;
                    // The true flag adds an empty row for each from zone the cursor visits, even
                    // one with no cells.
                    row = matrix.FindRow_NoLock(fromZone, true);
                    toZone = -1;
                    value = FindValue_NoLock(matrix.MinToZone, false);
                    id = ODValue3.CreateID(fromZone, toZone);
                    return true;
                } else {
                    return false;
                }
            }
        }

        /// <summary>
        /// Mirror of Next: it steps back along the row, then wraps to MaxToZone of the previous
        /// from zone.
        /// </summary>
        public bool Prev() {
            lock (collection.ObjectsLock) {
                if (toZone > matrix.MinToZone) {
                    value = FindValue_NoLock(toZone - 1, false);
                    id = ODValue3.CreateID(fromZone, toZone);
                    return true;
                } else if (fromZone > matrix.MinFromZone) {
                    fromZone--;
                    row = matrix.FindRow_NoLock(fromZone, true);
                    toZone = -1;
                    value = FindValue_NoLock(matrix.MaxToZone, false);
                    id = ODValue3.CreateID(fromZone, toZone);
                    return true;
                } else {
                    return false;
                }
            }
        }

        /// <summary>
        /// Without aForce, the target must lie inside the current bounds. With aForce, any pair is
        /// accepted and its cell is created, but the bounds are not widened.
        /// </summary>
        public bool MoveTo(int aFromZone, int aToZone, bool aForce = false) {
            lock (collection.ObjectsLock) {
                if (aForce || matrix.InMinMaxZone(aFromZone, aToZone)) {
                    if (fromZone != aFromZone) {
                        row = matrix.FindRow_NoLock(aFromZone, true);
                        fromZone = aFromZone;
                        toZone = -1;    // Force reading toZone = aToZone
                    }
                    value = FindValue_NoLock(aToZone, aForce);
                    id = ODValue3.CreateID(fromZone, toZone);
                    return true;
                } else {
                    return false;
                }
            }
        }

        /// <summary>
        /// Setting true creates the cell at the current position. Setting false removes it from the
        /// row and leaves value as a fresh detached ODValue3.
        /// </summary>
        public bool IsLinked {
            get { return fIsLinked; }
            set {
                if (value) ForceValueLinked(); else ForceValueUnlinked();
            }
        }

        /// <summary>
        /// Changes only the local row dictionary and reports whether anything changed.
        /// </summary>
        private bool ForceValueUnlinked() {
            lock (collection.ObjectsLock) {
                if (fIsLinked) {
                    ODMatrix3.EraseCell_NoLock(row, toZone);
                    value = new ODValue3();
                    fIsLinked = false;
                    return true;
                } else {
                    return false;
                }
            }
        }

        /// <summary>
        /// Creates or fetches the cell at toZone so later writes to value land in the matrix.
        /// </summary>
        private bool ForceValueLinked() {
            lock (collection.ObjectsLock) {
                if (!fIsLinked) {
                    value = ODMatrix3.FindCell_NoLock(row, toZone, true);
                    fIsLinked = true;
                    return true;
                } else {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reloads only when the zone changes, or when creation is asked for and no cell is linked
        /// yet. Otherwise the cached value is returned.
        /// </summary>
        private ODValue3 FindValue_NoLock(int aToZone, bool aForce) {
            if (toZone != aToZone || (aForce && !fIsLinked)) {
                toZone = aToZone;
                value = ODMatrix3.FindCell_NoLock(row, aToZone, aForce);
                // With aForce the cell now exists, so it is linked. Otherwise the cursor is linked
                // only if a cell was found.
                fIsLinked = aForce || value != null;
            }
            return value;
        }
    }

    /// <summary>
    /// Groups the matrices of one name in one bin, keyed by dimension.
    /// </summary>
    public class ODCollection3 {
        public readonly string Name;
        public readonly TWDBin Bin;
        public Dictionary<int, ODMatrix3> Matrices { get; } = new Dictionary<int, ODMatrix3>();

        public ODCollection3(TWDBin aBin, string aName) {
            Bin = aBin;
            Name = aName;
        }

        /// <summary>
        /// Checks the bin for the dimension's collection without opening or caching a matrix.
        /// </summary>
        public bool IsODMatrix(int aDimension) {
            return ODMatrix3.IsODMatrix(Bin, Name, aDimension);
        }

        /// <summary>
        /// Opens each dimension at most once and reuses it. Opening one runs the ODMatrix3
        /// constructor, which calls Inquire.
        /// </summary>
        public ODMatrix3 GetMatrix(int aDimension) {
            ODMatrix3 matrix;
            if (!Matrices.TryGetValue(aDimension, out matrix)) {
                matrix = new ODMatrix3(Bin, Name, aDimension);
                Matrices[aDimension] = matrix;
            }
            return matrix;
        }
    }

    /// <summary>
    /// Finds and remembers a type number for each connection and schema.
    /// </summary>
    public static class ODMatrixTypeChecker {
        /// <summary>
        /// Shared by all callers. Every lookup, including the schema read, runs under a lock on
        /// this dictionary.
        /// </summary>
        private static readonly Dictionary<TConnection, Dictionary<string, uint>> fTypeLookup = new Dictionary<TConnection, Dictionary<string, uint>>();
        public static uint GetMatrixType(TConnection aConnection, string aMatrixName, uint aDefault = 5u, bool aCacheEvenIfNotFound = true) {
            lock (fTypeLookup) {
                Dictionary<string, uint> forConnection;
                if (!fTypeLookup.TryGetValue(aConnection, out forConnection)) {
                    forConnection = new Dictionary<string, uint>();
                    fTypeLookup[aConnection] = forConnection;
                }
                // Matrices that map to the same schema name share one cache entry.
                string schema = IMB5ProtocolWorld.CollectionNameToSchemaName(aMatrixName);
                uint type;
                if (!forConnection.TryGetValue(schema, out type)) {
                    // Initialize to the default type
                    type = aDefault;
                    // Read schema
                    Dictionary<string, TWDSchemaEntry> schemaEntries = new Dictionary<string, TWDSchemaEntry>();
                    // The first entry whose key has 1 or 5 in its low three bits decides the type
                    // and caches it. For example, key 45 (0x2D) & 7 gives 5, and key 25 (0x19) & 7
                    // gives 1.
                    if (IMB5ProtocolWorld.SchemaRead(aConnection, schema, schemaEntries)) {
                        foreach(var schemaEntry in schemaEntries) {
                            if((schemaEntry.Value.key & 0x7) == 1u) {
                                type = 1u;
                                forConnection[schema] = type;
                                return type;
                            }
                            if((schemaEntry.Value.key & 0x7) == 5u) {
                                type = 5u;
                                forConnection[schema] = type;
                                return type;
                            }
                        }
                    }
                    // A failed read or no matching entry leaves aDefault. If it is cached, later
                    // calls for this schema get it back whatever default they pass.
                    if (aCacheEvenIfNotFound) forConnection[schema] = type;
                }
                return type;
            }
        }
    }
}
