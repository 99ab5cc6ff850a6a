/*
 * Ties a tree node to a single-precision matrix: for a native hub it opens a data connection,
 * binds the matrix named by the node inside its bin and wraps it in a DataSetMatrixFloat. The
 * other overrides write single cells from text or JSON tokens, and Default opens the node.
 */
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Windows.Threading;

namespace storeeditor
{
    public class TreeNodeMatrixFloat : TreeNodeMatrix<float>
    {
        public TreeNodeMatrixFloat(TreeNodeMatrices aParentNode, Dispatcher aDispatcher, string aMatrixName) : base(aParentNode, aDispatcher, aMatrixName)
        {
        }

        public override DataSetMatrixFloat OpenDataSet()
        {
            if (Hub is TreeNodeHubNative hub)
            {
                string lName = $"{Bin.Header}\n{Header}";
                SELLEVEX.TWDData lData = new(hub.Connection, "data");
                SELLEVEX.ODMatrix4<float> lMatrix = new(lData.GetBin(Bin.Header, true).EventEntry, Header, -1, false);
                return new DataSetMatrixFloat(fDispatcher, lMatrix) { TreeNode = this, Name = lName, WDData = lData };
            }

            // Any other kind of hub yields null, so callers must check the result.
            return null;
        }

        protected override bool SetValueOnIndexFromString(SELLEVEX.TWDField<float> aField, int aIndex, CultureInfo aFloatFormat, string aValue)
        {
            if (float.TryParse(aValue, aFloatFormat, out var lValue))
            {
                aField.Data[aIndex] = lValue;
                return true;
            }
            return false;
        }

        protected override void SetFieldValueOnIndexFromToken(SELLEVEX.TWDField<float> aField, int aIndex, JToken aValue)
        {
            // The JSON number is converted to float, so values beyond float precision are rounded.
            aField.Data[aIndex] = (float)aValue;
        }

        public override bool Default()
        {
            MIOpen();
            return true;
        }

    }
}
