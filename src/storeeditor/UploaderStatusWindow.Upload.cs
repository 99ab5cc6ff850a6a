using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SELLEVEX;

namespace storeeditor
{
	/// <summary>
	/// The sources and the upload of the uploader window: the collections, key/value sets and
	/// matrices checked in the UploaderSelectionWindow become its lines, and Upload copies the
	/// checked lines from their hub into the same bin on the destination hub (Upload.Copy*).
	/// </summary>
	public partial class UploaderStatusWindow
	{
		/// <summary>
		/// Offers the native hubs of the store editor as sources; true when items were chosen.
		/// </summary>
		public bool SelectSources()
		{
			UploaderSelectionWindow lSelection = new UploaderSelectionWindow { Owner = Owner };
			foreach (TreeNodeHubNative lHub in (MainWindow.FindMainWindow()?.Hubs ?? []).OfType<TreeNodeHubNative>())
				lSelection.AddHub(lHub.Header);
			if (lSelection.ShowDialog() == true)
			{
				foreach (DataSelectBase lHub in lSelection.Data.Tree)
					AddCheckedLines(lHub);
			}
			foreach (DataSelectBase lHub in lSelection.Data.Tree)
				lHub.UnLink();
			return Lines.Count > 0;
		}

		/// <summary>
		/// Adds a line for each checked collection, key/value set and matrix under aNode.
		/// </summary>
		private void AddCheckedLines(DataSelectBase aNode)
		{
			string lType = aNode is DataSelectCollection ? "collection" : aNode is DataSelectKeyValueSet ? "key/value set" : aNode is DataSelectMatrix ? "matrix" : null;
			if (lType != null)
			{
				if ((aNode as DataSelectCheckable).IsChecked == true)
					Lines.Add(new UploaderStatusLine { Header = aNode.Path, Bin = aNode.Bin.Header, Type = lType, IsChecked = true });
			}
			else
			{
				foreach (DataSelectBase lChild in aNode.Children)
					AddCheckedLines(lChild);
			}
		}

		/// <summary>
		/// Copies each checked line from its source hub to the destination hub, in the bin of the
		/// same name, and shows the outcome in the line's progress.
		/// </summary>
		private void UploadCheckedLines()
		{
			State = "uploading";
			TConnection lDstConnection = MCService.ConnectToIMBOnURI(new Uri(DestinationUri), UploaderSelectionWindow.UploaderModelName, V.VERSION, "world", "", false);
			if (lDstConnection.Connect(true))
			{
				int lTimeout = Upload.DefaultRequestTimeoutMinutes * 60;
				foreach (UploaderStatusLine lLine in Lines.Where(l => l.IsChecked).ToList())
				{
					Uri lUri = new Uri(lLine.Header);
					string lName = Uri.UnescapeDataString(lUri.PathAndQuery.Split('/', StringSplitOptions.RemoveEmptyEntries)[2]);
					TConnection lSrcConnection = MCService.ConnectToIMBOnURI(new Uri(lUri.Scheme + "://" + lUri.Authority), UploaderSelectionWindow.UploaderModelName, V.VERSION, "world", "", false);
					bool lDone = false;
					lLine.Progress = "uploading";
					if (lSrcConnection.Connect(true))
					{
						switch (lLine.Type)
						{
							case "collection":
								lDone = Upload.CopyCollection(lSrcConnection, lLine.Bin, lName, lDstConnection, lLine.Bin, lName, lTimeout, false, CancellationTokenSource);
								break;
							case "key/value set":
								lDone = Upload.CopyKeyValueSet(lSrcConnection, lLine.Bin, lName, lDstConnection, lLine.Bin, lName, lTimeout, CancellationTokenSource);
								break;
							case "matrix":
								lDone = CopyMatrix(lSrcConnection, lDstConnection, lLine.Bin, lName, lTimeout);
								break;
						}
						lSrcConnection.Disconnect();
					}
					lLine.Progress = lDone ? "uploaded" : "failed";
					if (CancellationTokenSource.IsCancellationRequested)
						break;
				}
				lDstConnection.Disconnect();
				if (!CancellationTokenSource.IsCancellationRequested)
					State = "done uploading";
			}
			else
				State = "could not connect to destination";
		}

		/// <summary>
		/// Copies a matrix with float or double values on each side, as each side's schema has it.
		/// </summary>
		private bool CopyMatrix(TConnection aSrcConnection, TConnection aDstConnection, string aBin, string aName, int aTimeout)
		{
			bool lSrcFloat = ODMatrixTypeChecker.GetMatrixType(aSrcConnection, aName, 5, true) == 5;
			bool lDstFloat = ODMatrixTypeChecker.GetMatrixType(aDstConnection, aName, 5, true) == 5;
			if (lSrcFloat)
				return lDstFloat
					? Upload.CopyMatrix<float, float>(aSrcConnection, aBin, aName, aDstConnection, aBin, aName, aValues => aValues, aTimeout, CancellationTokenSource)
					: Upload.CopyMatrix<float, double>(aSrcConnection, aBin, aName, aDstConnection, aBin, aName, aValues => Array.ConvertAll(aValues, v => (double)v), aTimeout, CancellationTokenSource);
			else
				return lDstFloat
					? Upload.CopyMatrix<double, float>(aSrcConnection, aBin, aName, aDstConnection, aBin, aName, aValues => Array.ConvertAll(aValues, v => (float)v), aTimeout, CancellationTokenSource)
					: Upload.CopyMatrix<double, double>(aSrcConnection, aBin, aName, aDstConnection, aBin, aName, aValues => aValues, aTimeout, CancellationTokenSource);
		}
	}
}
