/*
 * Keeps the scenario metadata records of a TWDBin collection named METASCENARIO and creates, edits
 * and removes them. TWDMETASCENARIO_INT holds one record, and its static keys, filled when the
 * fields are registered, are what EditScenario passes to SetValue. Records are found through
 * BinToScenarioNL by matching the second dot part of a bin string against NAME; it takes no lock
 * itself, so every other public method that calls it first locks the collection's Objects. Changes
 * go through SetValue or SetNoObject and are followed by one Commit per call.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace SELLEVEX
{
    /// <summary>
    /// One metadata record, whose members are filled by the handlers registered in RegisterFields.
    /// </summary>
    public class TWDMETASCENARIO_INT
    {
        public int YEAR;
        public string TYPE;
        public string INFO;
        public int PUBLISHED;
        public string NAME;
        public string SCENARIO_STATUS;
        public int ID;
        public int PARENT_ID;
        public int BASE_ID;
        public string NOTES;
        public string QUESTIONS;
        public string RUN_NUMBER;
        public string TIME_PERIOD;
        public string FEEDS_INTO;
        public string ATTRIBUTION;

        /// <summary>
        /// The keys are static, so all collections of this type share them and each RegisterFields
        /// call overwrites them with the keys of the collection it was given.
        /// </summary>
        public static uint KeyYEAR;
        public static uint KeyTYPE;
        public static uint KeyINFO;
        public static uint KeyPUBLISHED;
        public static uint KeyNAME;
        public static uint KeySCENARIO_STATUS;
        public static uint KeyID;
        public static uint KeyPARENT_ID;
        public static uint KeyBASE_ID;
        public static uint KeyNOTES;
        public static uint KeyQUESTIONS;
        public static uint KeyRUN_NUMBER;
        public static uint KeyTIME_PERIOD;
        public static uint KeyFEEDS_INTO;
        public static uint KeyATTRIBUTION;

        public const string CollectionName = "METASCENARIO";
        public static TWDCollection<TWDMETASCENARIO_INT> Register(TWDBin aBin, string aCollectionName = CollectionName)
        {
            // Gets the collection for this name from the bin, then registers the field handlers on
            // it before returning it.
            TWDCollection<TWDMETASCENARIO_INT> res = aBin.GetCollectionUnique<TWDMETASCENARIO_INT>(aCollectionName, "", true, 81920, 409600);
            RegisterFields(res);
            return res;
        }

        public static void RegisterFields(TWDCollection<TWDMETASCENARIO_INT> aCollection)
        {
            // Each handler copies a received value into the matching member of the record, and the
            // returned key is kept for writing that field back.
            KeyYEAR = aCollection.Register_field_int32("YEAR", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.YEAR = aValue; });
            KeyTYPE = aCollection.Register_field_string("TYPE", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.TYPE = aValue; });
            KeyINFO = aCollection.Register_field_string("INFO", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.INFO = aValue; });
            KeyPUBLISHED = aCollection.Register_field_int32("PUBLISHED", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.PUBLISHED = aValue; });
            KeyNAME = aCollection.Register_field_string("NAME", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.NAME = aValue; });
            KeySCENARIO_STATUS = aCollection.Register_field_string("SCENARIO_STATUS", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.SCENARIO_STATUS = aValue; });
            KeyID = aCollection.Register_field_int32("ID", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.ID = aValue; });
            KeyPARENT_ID = aCollection.Register_field_int32("PARENT_ID", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.PARENT_ID = aValue; });
            KeyBASE_ID = aCollection.Register_field_int32("BASE_ID", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.BASE_ID = aValue; });
            KeyNOTES = aCollection.Register_field_string("NOTES", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.NOTES = aValue; });
            KeyQUESTIONS = aCollection.Register_field_string("QUESTIONS", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.QUESTIONS = aValue; });
            KeyRUN_NUMBER = aCollection.Register_field_string("RUN_NUMBER", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.RUN_NUMBER = aValue; });
            KeyTIME_PERIOD = aCollection.Register_field_string("TIME_PERIOD", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.TIME_PERIOD = aValue; });
            KeyFEEDS_INTO = aCollection.Register_field_string("FEEDS_INTO", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.FEEDS_INTO = aValue; });
            KeyATTRIBUTION = aCollection.Register_field_string("ATTRIBUTION", (aID, aObject, aKey, aTimeStamp, aValue) => { aObject.ATTRIBUTION = aValue; });
        }
    }

    public class Scenarios
    {
        protected TWDCollection<TWDMETASCENARIO_INT> fScenarios;
        public Scenarios(TWDBin aBaseBin)
        {
            // The field handlers are registered before Inquire is called on the collection.
            fScenarios = TWDMETASCENARIO_INT.Register(aBaseBin);
            fScenarios.Inquire();
        }

        /// <summary>
        /// Returns the preferred ID when it is zero or more and no record has it, otherwise the
        /// highest ID plus one. With IDs 3 and 7, a preferred 5 gives 5, while a preferred 7 or the
        /// default -1 gives 8; with no records the default gives 0.
        /// </summary>
        public int FindFreeScenarioID(int aPreferredScenarioID = -1)
        {
            int maxid = -1;
            lock (fScenarios.Objects)
            {
                foreach(var f in fScenarios.Objects)
                {
                    maxid = Math.Max(maxid, f.Value.ID);
                    if(f.Value.ID == aPreferredScenarioID) aPreferredScenarioID = -1;
                }
            }
            return aPreferredScenarioID < 0 ? maxid + 1 : aPreferredScenarioID;
        }

        /// <summary>
        /// Returns false when the source bin names no record. Otherwise the new record takes its
        /// PARENT_ID from the source, its BASE_ID from aBASE_ID or else the source ID, and is keyed
        /// by the Guid that IMB5ProtocolWorld.WorldID returns for the new ID.
        /// </summary>
        public bool CreateScenario(string aSrcScenarioBin, int aNewScenarioID, string aName, int? aYear = null, string aInfo = "", string aNotes = "", string aType = "", string aSCENARIO_STATUS ="OPEN", string aQUESTIONS = null, string aRUN_NUMBER = null, string aTIME_PERIOD = null, string aFEEDS_INTO = null, string aATTRIBUTION = null, int aPublished = 1, int? aBASE_ID = null)
        {
            lock (fScenarios.Objects)
            {
                var src = this.BinToScenarioNL(aSrcScenarioBin);

                if (src.Value != null)
                {
                    int srcid = src.Value.ID;
                    Guid destguid = IMB5ProtocolWorld.WorldID(aNewScenarioID);
                    aBASE_ID = aBASE_ID ?? srcid;
                    var destrec = new TWDMETASCENARIO_INT() { ID = aNewScenarioID, PARENT_ID = srcid, BASE_ID = (int)aBASE_ID, PUBLISHED = aPublished, SCENARIO_STATUS = aSCENARIO_STATUS, TYPE = aType, NAME = aName, INFO = aInfo, NOTES = aNotes, YEAR = aYear ?? 0, QUESTIONS = aQUESTIONS, RUN_NUMBER = aRUN_NUMBER, TIME_PERIOD = aTIME_PERIOD, FEEDS_INTO = aFEEDS_INTO, ATTRIBUTION = aATTRIBUTION };

                    // Locking the same Objects again inside the outer lock does not block, since a
                    // C# lock can be re-entered by the thread that holds it.
                    lock (fScenarios.Objects)
                    {
                        // The source is looked up again; when found, it fills what was not given.
                        var srcrec = this.BinToScenarioNL(aSrcScenarioBin);
                        if(srcrec.Value != null)
                        {
                            //vi bestaande waardes gebruiken
                            // Null arguments inherit the source value; empty strings, the defaults
                            // of aType and others, are kept as given.
                            destrec.SCENARIO_STATUS = destrec.SCENARIO_STATUS ?? srcrec.Value.SCENARIO_STATUS;
                            destrec.TYPE = destrec.TYPE ?? srcrec.Value.TYPE;
                            // A missing year became 0 above, so any year of zero or less is taken
                            // from the source: aYear null with a source YEAR of 2030 gives 2030.
                            destrec.YEAR = destrec.YEAR <= 0 ? srcrec.Value.YEAR : destrec.YEAR;
                            destrec.QUESTIONS = destrec.QUESTIONS ?? srcrec.Value.QUESTIONS;
                            destrec.RUN_NUMBER = destrec.RUN_NUMBER ?? srcrec.Value.RUN_NUMBER;
                            destrec.TIME_PERIOD = destrec.TIME_PERIOD ?? srcrec.Value.TIME_PERIOD;
                            destrec.FEEDS_INTO = destrec.FEEDS_INTO ?? srcrec.Value.FEEDS_INTO;
                            destrec.ATTRIBUTION = destrec.ATTRIBUTION ?? srcrec.Value.ATTRIBUTION;
                        }

                        // The record is added under the new Guid and then passed to EditScenario
                        // with aOverride true, which writes every non-null field again through
                        // SetValue although the values already match; fields still null, such as
                        // QUESTIONS given by neither caller nor source, are skipped.
                        fScenarios.Objects.Add(destguid, destrec);
                    }

                    //extra property assignments to assure proper events
                    this.EditScenario(destguid, destrec.YEAR, destrec.INFO, destrec.NOTES, destrec.TYPE, destrec.SCENARIO_STATUS, destrec.QUESTIONS, destrec.RUN_NUMBER, destrec.TIME_PERIOD, destrec.FEEDS_INTO, destrec.ATTRIBUTION, destrec.PUBLISHED, destrec.NAME, destrec.ID, destrec.PARENT_ID, destrec.BASE_ID, true);

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// SetObject gives the record for the Guid; each argument that is not null and differs from
        /// the record, or every non-null argument when aOverride is true, is written with SetValue
        /// and its field key, and one Commit follows all writes. A null argument leaves its field
        /// unchanged, so a field cannot be cleared to null here. This overload takes no lock of its
        /// own.
        /// </summary>
        public void EditScenario(Guid id, int? aYear = null, string aInfo = null, string aNotes = null, string aType = null, string aSCENARIO_STATUS = null, string aQUESTIONS = null, string aRUN_NUMBER = null, string aTIME_PERIOD = null, string aFEEDS_INTO = null, string aATTRIBUTION = null, int? aPublished = null, string aName = null, int? aID = null, int? aParentID = null, int? aBASE_ID = null, bool aOverride = false)
        {
            var rec = fScenarios.SetObject(id);
            // The nullable comparison is lifted: rec.YEAR 2030 against aYear 2030 counts as equal
            // and is skipped unless aOverride is set.
            if (aYear != null && ((rec.YEAR != aYear) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyYEAR, ref rec.YEAR, (int)aYear);
            if (aInfo != null && ((rec.INFO != aInfo) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyINFO, ref rec.INFO, aInfo);
            if (aNotes != null && ((rec.NOTES != aNotes) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyNOTES, ref rec.NOTES, aNotes);
            if (aType != null && ((rec.TYPE != aType) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyTYPE, ref rec.TYPE, aType);
            if (aSCENARIO_STATUS != null && ((rec.SCENARIO_STATUS != aSCENARIO_STATUS) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeySCENARIO_STATUS, ref rec.SCENARIO_STATUS, aSCENARIO_STATUS);
            if (aQUESTIONS != null && ((rec.QUESTIONS != aQUESTIONS) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyQUESTIONS, ref rec.QUESTIONS, aQUESTIONS);
            if (aRUN_NUMBER != null && ((rec.RUN_NUMBER != aRUN_NUMBER) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyRUN_NUMBER, ref rec.RUN_NUMBER, aRUN_NUMBER);
            if (aTIME_PERIOD != null && ((rec.TIME_PERIOD != aTIME_PERIOD) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyTIME_PERIOD, ref rec.TIME_PERIOD, aTIME_PERIOD);
            if (aFEEDS_INTO != null && ((rec.FEEDS_INTO != aFEEDS_INTO) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyFEEDS_INTO, ref rec.FEEDS_INTO, aFEEDS_INTO);
            if (aATTRIBUTION != null && ((rec.ATTRIBUTION != aATTRIBUTION) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyATTRIBUTION, ref rec.ATTRIBUTION, aATTRIBUTION);
            if (aPublished != null && ((rec.PUBLISHED != aPublished) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyPUBLISHED, ref rec.PUBLISHED, (int)aPublished);
            if (aName != null && ((rec.NAME != aName) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyNAME, ref rec.NAME, aName);
            if (aID != null && ((rec.ID != aID) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyID, ref rec.ID, (int)aID);
            if (aParentID != null && ((rec.PARENT_ID != aParentID) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyPARENT_ID, ref rec.PARENT_ID, (int)aParentID);
            if (aBASE_ID != null && ((rec.BASE_ID != aBASE_ID) || aOverride)) fScenarios.SetValue(id, TWDMETASCENARIO_INT.KeyBASE_ID, ref rec.BASE_ID, (int)aBASE_ID);
            fScenarios.Commit();
        }

        /// <summary>
        /// The whole bin string is passed to the lookup, and BinToScenarioNL then takes its second
        /// dot part, so a text without a dot finds no record and returns false.
        /// </summary>
        public bool EditScenario(string aScenarioBin, int? aYear = null, string aInfo = null, string aNotes = null, string aType = null, string aSCENARIO_STATUS = null, string aQUESTIONS = null, string aRUN_NUMBER = null, string aTIME_PERIOD = null, string aFEEDS_INTO = null, string aATTRIBUTION = null, int? aPublished = null, string aName = null, int? aID = null, int? aParentID = null, int? aBASE_ID = null, bool aOverride = false)
        {
            string[] parts = aScenarioBin.Split('.');
            lock (fScenarios.Objects)
            {
                // The lookup and the edit both run while Objects is locked.
                var rec = this.BinToScenarioNL(aScenarioBin);
                if (rec.Value != null)
                {
                    var id = rec.Key;
                    this.EditScenario(id, aYear, aInfo, aNotes, aType, aSCENARIO_STATUS, aQUESTIONS, aRUN_NUMBER, aTIME_PERIOD, aFEEDS_INTO, aATTRIBUTION, aPublished, aName, aID, aParentID, aBASE_ID, aOverride);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a record matches and SetNoObject reports success, and only then
        /// is Commit called.
        /// </summary>
        public bool RemoveScenario(string aScenarioBin)
        {
            // As in EditScenario, the lookup uses the whole bin string.
            string[] parts = aScenarioBin.Split('.');
            lock (fScenarios.Objects)
            {
                var rec = this.BinToScenarioNL(aScenarioBin);
                if (rec.Value != null)
                {
                    if (fScenarios.SetNoObject(rec.Key))
                    {
                        fScenarios.Commit();
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the first record whose NAME equals the bin's name ignoring case, in the order
        /// Objects enumerates. When none matches, or the bin has no dot so the name is null, it
        /// returns a default pair with an empty Guid and a null Value, which callers test for.
        /// </summary>
        public KeyValuePair<Guid, TWDMETASCENARIO_INT> BinToScenarioNL(string aBin)
        {
            string name = this.BinToScenarioName(aBin);
            //note: no lock in this method, so the outside method should lock it 
            foreach (var s in this.fScenarios.Objects)
            {
                if (s.Value.NAME.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return s;
                }
            }
            return new KeyValuePair<Guid, TWDMETASCENARIO_INT>(); 
        }

        /// <summary>
        /// Takes the text between the first and second dot: "base.Scenario1" gives "Scenario1",
        /// "a.b.c" gives "b", "a." gives an empty string and "abc" gives null.
        /// </summary>
        public string BinToScenarioName(string aBin)
        {
            string[] parts = aBin.Split('.');
            return parts.Length > 1 ? parts[1] : null;
        }
    }
}
