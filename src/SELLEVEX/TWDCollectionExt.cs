using System;

namespace SELLEVEX
{
  /// <summary>
  /// A collection that keeps no objects itself: OnObject finds (or makes) the object of an ID in
  /// the caller's own store each time one arrives, and OnNoObject removes it there.
  /// </summary>
  public class TWDCollectionExt<T> : TWDCollection<T>
  {
    public new Func<TWDCollectionExt<T>, Guid, string, T?>? OnObject;
    public new Action<TWDCollectionExt<T>, Guid>? OnNoObject;

    public TWDCollectionExt(TWDBin aBin, string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = imbCollectionCommitSize, int aStreamSize = imbCollectionStreamSize)
      : base(aBin, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize)
    {
    }

    protected override T? NewObject(Guid aID, string aClassName)
    {
      return OnObject != null ? OnObject(this, aID, aClassName) : default;
    }

    protected override T? FindObject(Guid aID, string aClassName)
    {
      lock (ObjectsLock)
        return NewObject(aID, aClassName);
    }

    protected override void SignalNoObject(Guid aID)
    {
      lock (ObjectsLock)
        OnNoObject?.Invoke(this, aID);
    }
  }
}
