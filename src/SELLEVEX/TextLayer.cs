/*
 * Holds a layer with a single Text setting, registered under "textlayer". RegisterFields must run
 * before Encode or ResetFields so that KeyLayerText holds the collection's key instead of 0.
 */
using System;

namespace SELLEVEX
{
  public class TextLayer : Layer
  {
    public string Text;

    public static uint KeyLayerText { get; private set; }



    public TextLayer() : base() { }

    override public byte[] Encode()
    {
      // The base layer's bytes followed by one key-tagged Text entry.
      return TByteBuffer.BB_join(new[] {
          base.Encode(), TByteBuffer.BB_key_string (KeyLayerText, Text)
      });
    }

    override public TWDComplexValue Decode(TByteBuffer aBuffer)
    {
      return null;
    }

    public override string GetJSON() => Newtonsoft.Json.JsonConvert.SerializeObject(this);
    override public string FieldType => FieldTypeStatic;
    static public string FieldTypeStatic => "textlayer"; 

    static TextLayer()
    {
      TWDComplexValue.RegisterClass<TextLayer>(FieldTypeStatic);
    }

    public static void RegisterFields(TWDCollection<Layer> aCollection)
    {
      // The setter casts with as, so an object that is not a TextLayer throws
      // NullReferenceException.
      KeyLayerText = aCollection.Register_field_string(
        "Text_TEXT",
        (id, aObject, aKey, aTimeStamp, aValue) => (aObject as TextLayer).Text = aValue
      );
    }

    public override void ResetFields(TWDCollection<Layer> aTilerCollection, Guid aID)
    {
      base.ResetFields(aTilerCollection, aID);
      // Unlike the polygon layers, Text is sent again without checking for null or empty.
      aTilerCollection.SetValue(aID, KeyLayerText, ref Text, Text);
    }
  }
}
