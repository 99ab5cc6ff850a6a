/*
 * Ties a tree node to a matrix of doubles: for a native hub it opens a data connection, binds the
 * matrix named by the node inside its bin and wraps it in a DataSetMatrixDouble for display. The
 * other overrides write single cells from text or JSON tokens, and Default opens the node.
 */
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Windows.Threading;

namespace storeeditor
{
    public class TreeNodeMatrixDouble : TreeNodeMatrix<double>
    {
        public TreeNodeMatrixDouble(TreeNodeMatrices aParentNode, Dispatcher aDispatcher, string aMatrixName) : base(aParentNode, aDispatcher, aMatrixName)
        {
        }

        public override DataSetMatrixDouble OpenDataSet()
        {
            if (Hub is TreeNodeHubNative hub)
            {
                string lName = $"{Bin.Header}\n{Header}";
                SELLEVEX.TWDData lData = new(hub.Connection, "data");
                SELLEVEX.ODMatrix4<double> lMatrix = new(lData.GetBin(Bin.Header, true).EventEntry, Header, -1, false);
                return new DataSetMatrixDouble(fDispatcher, lMatrix) { TreeNode = this, Name = lName, WDData = lData };
            }
            
            // Any other kind of hub yields null, so callers must check the result.
            return null;
        }

        protected override bool SetValueOnIndexFromString(SELLEVEX.TWDField<double> aField, int aIndex, CultureInfo aFloatFormat, string aValue)
        {
            // Text that fails to parse in the given culture leaves the cell unchanged.
            if (double.TryParse(aValue, aFloatFormat, out var lValue))
            {
                aField.Data[aIndex] = lValue;
                return true;
            }
            return false;
        }

        protected override void SetFieldValueOnIndexFromToken(SELLEVEX.TWDField<double> aField, int aIndex, JToken aValue)
        {
            aField.Data[aIndex] = (double)aValue;
        }

		public override bool Default()
		{
			MIOpen();
			return true;
		}

	}
}
