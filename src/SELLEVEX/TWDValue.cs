/*
 * Shares one typed value through a subscribed event entry named aDomain.aName plus a type suffix
 * that each subclass adds (~d, ~i, ~s, ~a). Incoming buffers are read key by key. Each known key
 * fires its typed callback, sets Source to srcRemote, hands the value to the subclass's Remote
 * converter, and then fires OnRemoteUpdate. After the whole buffer, one counter decrement is
 * signalled. Setting a subclass's Value stores it, broadcasts it in that subclass's own type and
 * sets Source to srcLocal. Subclasses convert between types: unparsable text becomes NaN or 0, and
 * arrays are reduced to their first element or written as '|'-joined text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using static System.Collections.Specialized.BitVector32;

namespace SELLEVEX {

  public abstract class TWDValue {
    /// <summary>
    /// Values for Source. A new instance starts at srcUnknown because an int field defaults to 0.
    /// </summary>
    public const int srcUnknown = 0;
    public const int srcRemote = 1;
    public const int srcLocal = 2;

    /// <summary>
    /// Field keys written before each value in an event buffer; the read loop dispatches on them.
    /// </summary>
    protected const uint keyValueInt32 = 120;
    protected const uint keyValueDouble = 121;
    protected const uint keyValueString = 122;
    protected const uint keyValueReset = 128;
    protected const uint keyValueBytes = 130;
    /// <summary>
    /// Command key used by SignalCounterDec together with the EventID.
    /// </summary>
    protected const uint keyEventCounterDec = 552;

    public Action<TWDValue> OnRemoteReset;
    public Action<TWDValue, double> OnRemoteDoubleValue;
    public Action<TWDValue, double[]> OnRemoteDoubleArrayValue;
    public Action<TWDValue, int> OnRemoteIntValue;
    public Action<TWDValue, string> OnRemoteStringValue;
    public Action OnRemoteUpdate;
    public int Source;

    protected TEventEntry fEventEntry;

    /// <summary>
    /// Each subclass converts an incoming value of any wire type into its own stored
    /// representation.
    /// </summary>
    protected abstract void RemoteResetValue();
    protected abstract void RemoteSetValueAsDouble(double aValue);
    protected abstract void RemoteSetValueAsInt(int aValue);
    protected abstract void RemoteSetValueAsString(string aValue);
    protected abstract void RemoteSetValueAsInvariantString(string aValue);
    protected abstract void RemoteSetValueAsDoubleArray(double[] aValue);

    /// <summary>
    /// Read-side conversions from the stored value to each type.
    /// </summary>
    protected abstract double GetValueAsDouble();
    protected abstract int GetValueAsInt();
    protected abstract string GetValueAsString();
    protected abstract string GetValueAsInvariantString();
    protected abstract double[] GetValueAsDoubleArray();
  
    public TWDValue(string aDomain, string aName, TConnection aConnection) {
      fEventEntry = aConnection.EventEntry(aDomain + "." + aName, true, true).Subscribe();
      fEventEntry.OnEvent += FEventEntry_OnEvent;
    }

    ~TWDValue() {
      if (fEventEntry != null) {
        fEventEntry.UnSubscribe();
        fEventEntry.OnEvent -= FEventEntry_OnEvent;
        fEventEntry = null;
      }
    }

    /// <summary>
    /// For each field, the typed callback fires before Source and the stored value change, so a
    /// handler that reads Value at that point still sees the previous value.
    /// </summary>
    private void FEventEntry_OnEvent(TEventEntry aEventEntry, TByteBuffer aBuffer) {
      while (aBuffer.Remaining > 0) {
        uint lKey = aBuffer.BB_read_uint32();
        switch (lKey) {
          case keyValueDouble:
            double lDoubleValue = aBuffer.BB_read_double();
            OnRemoteDoubleValue?.Invoke(this, lDoubleValue);
            Source = srcRemote;
            RemoteSetValueAsDouble(lDoubleValue);
            OnRemoteUpdate?.Invoke();
            break;
          case keyValueInt32:
            int lIntValue = aBuffer.BB_read_int32();
            OnRemoteIntValue?.Invoke(this, lIntValue);
            Source = srcRemote;
            RemoteSetValueAsInt(lIntValue);
            OnRemoteUpdate?.Invoke();
            break;
          case keyValueString:
            // Text values go to RemoteSetValueAsInvariantString, not RemoteSetValueAsString, so
            // numeric subclasses parse them with the invariant culture.
            string lStringValue = aBuffer.BB_read_string();
            OnRemoteStringValue?.Invoke(this, lStringValue);
            Source = srcRemote;
            RemoteSetValueAsInvariantString(lStringValue);
            OnRemoteUpdate?.Invoke();
            break;
          case keyValueBytes:
            byte[] lValueBytes = aBuffer.BB_read_bytes();
            // Packed doubles are 8 bytes each and integer division drops any remainder. For
            // example, 20 bytes give 2 doubles and the last 4 bytes are ignored.
            double[] lDoubleArrayValue = new double[lValueBytes.Length / 8];
            for (int i = 0; i != lDoubleArrayValue.Length; i++) {
              // BitConverter uses the machine's byte order, which is the same order
              // SignalValueDoubleArray uses to pack.
              lDoubleArrayValue[i] = BitConverter.ToDouble(lValueBytes, i * 8);
            }
            OnRemoteDoubleArrayValue?.Invoke(this, lDoubleArrayValue);
            Source = srcRemote;
            RemoteSetValueAsDoubleArray(lDoubleArrayValue);
            OnRemoteUpdate?.Invoke();
            break;
          case keyValueReset:
            // The reset field carries a bool, which is read only to move past it in the buffer.
            aBuffer.BB_read_bool();
            OnRemoteReset?.Invoke(this);
            Source = srcRemote;
            RemoteResetValue();
            OnRemoteUpdate?.Invoke();
            break;
          default:
            // Unknown keys are passed to BB_read_skip and the loop continues with the next field.
            aBuffer.BB_read_skip(lKey);
            break;
        }
      }
      // Sent once per received buffer, not once per field. It is also sent when the buffer held
      // only unknown keys.
      SignalCounterDec(); // queued entry - keep up to date with received values
    }

    public void SignalCounterDec() {
      fEventEntry.Connection.WritePacket(IMB5Protocol.CommandPacket(TByteBuffer.BB_key_uint32(keyEventCounterDec, fEventEntry.EventID)));
    }

    public void SignalValueDouble(double aValue) {
      fEventEntry.SignalEvent(TByteBuffer.BB_key_double(keyValueDouble, aValue));
    }

    public void SignalValueInt(int aValue) {
      fEventEntry.SignalEvent(TByteBuffer.BB_key_int32(keyValueInt32, aValue));
    }

    public void SignalValueString(string aValue) {
      fEventEntry.SignalEvent(TByteBuffer.BB_key_string(keyValueString, aValue));
    }

    /// <summary>
    /// Packs each double into 8 bytes in the machine's byte order. For example, 3 values become 24
    /// bytes, which the receiver divides by 8 to get back 3 doubles.
    /// </summary>
    public void SignalValueDoubleArray(double[] aValue) {
      byte[] lValueBytes = new byte[aValue.Length * 8];
      for (int i = 0; i != aValue.Length; i++) {
        Array.Copy(BitConverter.GetBytes(aValue[i]), 0, lValueBytes, i * 8, 8);
      }
      fEventEntry.SignalEvent(TByteBuffer.BB_key_bytes(keyValueBytes, lValueBytes));
    }
  }

  // Double 

  public class TWDValueDouble : TWDValue {
    /// <summary>
    /// NaN marks that no value has been set; a remote reset restores it.
    /// </summary>
    private double fValue = double.NaN;

    public TWDValueDouble(string aDomain, string aName, TConnection aConnection) : base(aDomain, aName + "~d", aConnection) {
    }

    /// <summary>
    /// The value is broadcast before Source becomes srcLocal.
    /// </summary>
    public double Value {
      get { return fValue; }
      set { 
        fValue = value; 
        SignalValueDouble(fValue);
        Source = srcLocal;
      }
    }

    protected override void RemoteResetValue() {
      fValue = Double.NaN;
    }

    protected override void RemoteSetValueAsDouble(double aValue) {
      fValue = aValue;
    }

    protected override void RemoteSetValueAsInt(int aValue) {
      fValue = aValue;
    }

    protected override void RemoteSetValueAsString(string aValue) {
      double lValue;
      // Uses the current culture, so "1,5" may parse differently depending on the machine's
      // settings; text that fails to parse gives NaN.
      fValue = double.TryParse(aValue, out lValue) ? lValue : double.NaN;
    }

    protected override void RemoteSetValueAsInvariantString(string aValue) {
      double lValue;
      // Parses with the invariant culture, so "1.5" gives 1.5 and "abc" gives NaN.
      fValue = double.TryParse(aValue, NumberStyles.Any, CultureInfo.InvariantCulture, out lValue) ? lValue : double.NaN;
    }

    protected override void RemoteSetValueAsDoubleArray(double[] aValue) {
      // Only the first element is kept; an empty array gives NaN.
      fValue = aValue.Length > 0 ? aValue[0] : double.NaN;
    }

    protected override double GetValueAsDouble() {
      return fValue;
    }

    protected override int GetValueAsInt() {
      // The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
      return (int)fValue;
    }

    protected override string GetValueAsString() {
      return fValue.ToString();
    }

    protected override string GetValueAsInvariantString() {
      return fValue.ToString(CultureInfo.InvariantCulture);
    }

    protected override double[] GetValueAsDoubleArray() {
      return [fValue];
    }
  }

  // Int

  public class TWDValueInt : TWDValue {
    /// <summary>
    /// 0 is both the initial value and the value a remote reset restores.
    /// </summary>
    private int fValue = 0;

    public TWDValueInt(string aDomain, string aName, TConnection aConnection) : base(aDomain, aName + "~i", aConnection) {
    }

    public int Value {
      get { return fValue; }
      set {
        fValue = value;
        SignalValueInt(fValue);
        Source = srcLocal;
      }
    }

    protected override void RemoteResetValue() {
      fValue = 0;
    }

    protected override void RemoteSetValueAsDouble(double aValue) {
      // Truncates toward zero, so 3.7 is stored as 3.
      fValue = (int)aValue;
    }

    protected override void RemoteSetValueAsInt(int aValue) {
      fValue = aValue;
    }

    protected override void RemoteSetValueAsString(string aValue) {
      int lValue;
      // Text that is not an integer or is out of range gives 0, so "3.5" also gives 0.
      fValue = int.TryParse(aValue, out lValue) ? lValue : 0;
    }

    protected override void RemoteSetValueAsInvariantString(string aValue) {
      int lValue;
      // Uses the same culture-default int.TryParse as RemoteSetValueAsString.
      fValue = int.TryParse(aValue, out lValue) ? lValue : 0;
    }

    protected override void RemoteSetValueAsDoubleArray(double[] aValue) {
      // Keeps only the truncated first element; an empty array gives 0.
      fValue = aValue.Length > 0 ? (int)aValue[0] : 0;
    }

    protected override double GetValueAsDouble() {
      return fValue;
    }

    protected override int GetValueAsInt() {
      return fValue;
    }

    protected override string GetValueAsString() {
      return fValue.ToString();
    }

    protected override string GetValueAsInvariantString() {
      return fValue.ToString();
    }

    protected override double[] GetValueAsDoubleArray() {
      return [fValue];
    }
  }

  // String

  public class TWDValueString : TWDValue {
    /// <summary>
    /// The empty string is both the initial value and the value a remote reset restores.
    /// </summary>
    private string fValue = "";

    public TWDValueString(string aDomain, string aName, TConnection aConnection) : base(aDomain, aName + "~s", aConnection) {
    }

    public string Value {
      get { return fValue; }
      set {
        fValue = value;
        SignalValueString(fValue);
        Source = srcLocal;
      }
    }

    protected override void RemoteResetValue() {
      fValue = "";
    }

    protected override void RemoteSetValueAsDouble(double aValue) {
      // Formatted with the current culture.
      fValue = aValue.ToString();
    }

    protected override void RemoteSetValueAsInt(int aValue) {
      fValue = aValue.ToString();
    }

    protected override void RemoteSetValueAsString(string aValue) {
      fValue = aValue;
    }

    protected override void RemoteSetValueAsInvariantString(string aValue) {
      fValue = aValue;
    }

    protected override void RemoteSetValueAsDoubleArray(double[] aValue) {
      // Joins the elements with '|', so [1.5, 2] becomes "1.5|2" under a culture whose decimal
      // separator is '.'.
      fValue = String.Join("|", aValue);
    }

    protected override double GetValueAsDouble() {
      double lValue;
      // The whole string must parse as one number, so "1|2" gives NaN.
      return double.TryParse(fValue, out lValue) ? lValue : double.NaN;
    }

    protected override int GetValueAsInt() {
      int lValue;
      return int.TryParse(fValue, out lValue) ? lValue : 0;
    }

    protected override string GetValueAsString() {
      return fValue;
    }

    protected override string GetValueAsInvariantString() {
      return fValue;
    }

    protected override double[] GetValueAsDoubleArray() {
      // Always returns one element, so a stored "1|2" gives [NaN].
      return [GetValueAsDouble()];
    }
  }

  // double array

  public class TWDValueDoubleArray : TWDValue {
    /// <summary>
    /// An empty array is both the initial value and the value a remote reset restores.
    /// </summary>
    private double[] fValue = [];

    public TWDValueDoubleArray(string aDomain, string aName, TConnection aConnection) : base(aDomain, aName + "~a", aConnection) {
    }

    /// <summary>
    /// The getter returns the stored array itself, so changing its elements alters Value without
    /// broadcasting anything.
    /// </summary>
    public double[] Value {
      get { return fValue; }
      set {
        fValue = value;
        SignalValueDoubleArray(fValue);
        Source = srcLocal;
      }
    }

    protected override void RemoteResetValue() {
      fValue = [];
    }

    protected override void RemoteSetValueAsDouble(double aValue) {
      fValue = [aValue];
    }

    protected override void RemoteSetValueAsInt(int aValue) {
      fValue = [aValue];
    }

    protected override void RemoteSetValueAsString(string aValue) {
      // Each '|'-separated part is parsed on its own, and a part that fails becomes NaN. For
      // example, "1|x|3" gives [1, NaN, 3], and an empty string gives [NaN].
      string[] lSplit = aValue.Split('|');
      double[] lDoubles = new double[lSplit.Length];
      for (int i = 0; i != lDoubles.Length; i++) {
        double lValue;
        lDoubles[i] = double.TryParse(lSplit[i], out lValue) ? lValue : double.NaN;
      }
      fValue = lDoubles;
    }

    protected override void RemoteSetValueAsInvariantString(string aValue) {
      string[] lSplit = aValue.Split('|');
      double[] lDoubles = new double[lSplit.Length];
      for (int i = 0; i != lDoubles.Length; i++) {
        double lValue;
        lDoubles[i] = double.TryParse(lSplit[i], NumberStyles.Any, CultureInfo.InvariantCulture, out lValue) ? lValue : double.NaN;
      }
      fValue = lDoubles;
    }

    protected override void RemoteSetValueAsDoubleArray(double[] aValue) {
      // Stores the same array that FEventEntry_OnEvent built and passed to
      // OnRemoteDoubleArrayValue.
      fValue = aValue;
    }

    protected override double GetValueAsDouble() {
      // An empty array gives NaN, which matches TWDValueDouble's reset value.
      return fValue.Length > 0 ? fValue[0] : double.NaN;
    }

    protected override int GetValueAsInt() {
      return fValue.Length > 0 ? (int)fValue[0] : 0;
    }

    protected override string GetValueAsString() {
      // Elements are formatted with the current culture, unlike GetValueAsInvariantString below.
      return String.Join("|", fValue);
    }

    protected override string GetValueAsInvariantString() {
      // Formats each element with the invariant culture so that RemoteSetValueAsInvariantString on
      // another instance can parse the text back.
      string[] lStrings = new string[fValue.Length];
      for (int i = 0; i != lStrings.Length; i++) {
        lStrings[i] = fValue[i].ToString(CultureInfo.InvariantCulture);
      }
      return String.Join("|", lStrings);
    }

    protected override double[] GetValueAsDoubleArray() {
      return fValue;
    }
  }

}
