using System;
using System.Runtime.InteropServices;

namespace SELLEVEX
{
    /// <summary>
    /// The values of one field of a matrix, a row after another, kept up to date from the matrix
    /// event: field values arrive as the field's key, a first index and the values.
    /// </summary>
    public class TWDField<T> where T : struct
    {
        private readonly TEventEntry fEventEntry;
        private readonly T fInitialValue;
        private readonly TByteBuffers fCommitBuffer = new TByteBuffers();

        public uint Key { get; }
        public T[] Data { get; set; }

        public TWDField(TEventEntry aMatrixEventEntry, uint aFieldKey, int aDataSize, T aInitialValue, bool aInquireData)
        {
            fEventEntry = aMatrixEventEntry;
            Key = aFieldKey;
            fInitialValue = aInitialValue;
            Data = new T[aDataSize];
            Array.Fill(Data, aInitialValue);
            fEventEntry.OnEvent += HandleEvent;
            if (aInquireData)
            {
                TByteBuffers lResponses = fEventEntry.Request(TByteBuffer.BB_join(IMB5ProtocolWorld.Inquire(), TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldKey, Key)), out int lResult);
                if (lResult == TRequest.reOK)
                {
                    foreach (byte[] lResponse in lResponses.Buffers)
                        HandleEvent(fEventEntry, new TByteBuffer(lResponse));
                }
            }
        }

        /// <summary>
        /// Takes the values of this field out of a matrix event; other keys are skipped.
        /// </summary>
        private void HandleEvent(TEventEntry aEventEntry, TByteBuffer aBuffer)
        {
            uint lFieldKey = 0;
            int lStart = 0;
            while (aBuffer.Remaining > 0)
            {
                uint lKey = aBuffer.BB_read_uint32();
                switch (lKey)
                {
                    case IMB5ProtocolWorld.keyFieldKey:
                        lFieldKey = aBuffer.BB_read_uint32();
                        lStart = 0;
                        break;
                    case IMB5ProtocolWorld.keyFieldStart:
                        lStart = (int)aBuffer.BB_read_uint32();
                        break;
                    case IMB5ProtocolWorld.keyFieldData:
                        if (lFieldKey == Key)
                        {
                            T[] lValues = aBuffer.BB_read_vector_data<T>();
                            lock (this)
                            {
                                if (Data.Length < lStart + lValues.Length)
                                    Rearrange(Data.Length, Data.Length, lStart + lValues.Length);
                                lValues.CopyTo(Data, lStart);
                            }
                        }
                        else
                            aBuffer.BB_read_skip(lKey);
                        break;
                    default:
                        aBuffer.BB_read_skip(lKey);
                        break;
                }
            }
        }

        /// <summary>
        /// Sends all values.
        /// </summary>
        public void SignalAllData()
        {
            fEventEntry.SignalEventOrStream(TByteBuffer.BB_join(
                TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldKey, Key),
                TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldStart, 0),
                TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyFieldData, Data)));
        }

        /// <summary>
        /// Lays the values out for a new row length and size: each row of aOldStride values moves
        /// to a row of aNewStride, cut or filled with the initial value.
        /// </summary>
        public void Rearrange(int aNewStride, int aOldStride, int aNewSize)
        {
            lock (this)
            {
                T[] lData = new T[aNewSize];
                Array.Fill(lData, fInitialValue);
                if (aOldStride > 0 && aNewStride > 0)
                {
                    int lLength = Math.Min(aOldStride, aNewStride);
                    for (int lRow = 0; lRow * aOldStride < Data.Length && lRow * aNewStride < aNewSize; lRow++)
                        Array.Copy(Data, lRow * aOldStride, lData, lRow * aNewStride, Math.Min(lLength, Math.Min(Data.Length - lRow * aOldStride, aNewSize - lRow * aNewStride)));
                }
                Data = lData;
            }
        }

        /// <summary>
        /// Sets a value without taking the field's lock.
        /// </summary>
        public void SetValueOnIndex_nl(int aIndex, T aValue)
        {
            Data[aIndex] = aValue;
        }

        /// <summary>
        /// Reads a value without taking the field's lock.
        /// </summary>
        public T GetValueOnIndex_nl(int aIndex)
        {
            return Data[aIndex];
        }

        /// <summary>
        /// Buffers aCount values aValue from index aStart, to be sent by Commit.
        /// </summary>
        public void AddToCommitBuffer(int aStart, int aCount, T aValue)
        {
            T[] lValues = new T[aCount];
            Array.Fill(lValues, aValue);
            lock (fCommitBuffer)
                fCommitBuffer.Add(TByteBuffer.BB_join(
                    TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldKey, Key),
                    TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldStart, (uint)aStart),
                    TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyFieldData, lValues)));
        }

        /// <summary>
        /// Sends the values buffered by AddToCommitBuffer.
        /// </summary>
        public void Commit()
        {
            lock (fCommitBuffer)
            {
                if (fCommitBuffer.TotalRemaining > 0)
                    fEventEntry.SignalEventOrStream(fCommitBuffer.Join());
                fCommitBuffer.Clear();
            }
        }

        /// <summary>
        /// Sets all values to aValue and sends them.
        /// </summary>
        public void Clear(T aValue)
        {
            lock (this)
                Array.Fill(Data, aValue);
            SignalAllData();
        }

        public void UnLink()
        {
            fEventEntry.OnEvent -= HandleEvent;
        }
    }
}
