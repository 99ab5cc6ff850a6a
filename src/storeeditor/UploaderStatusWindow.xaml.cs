/*
 * A window that compares content items on source servers against a destination server and marks
 * the items that need uploading. Each UploaderStatusLine holds a header URI, a bin name and a
 * type. Scan runs on a background task that connects once to DestinationUri. For every line it
 * opens or reuses a source connection, reads a size from that server's statistics and compares
 * fingerprints. Upload queues background tasks. Cancel signals the shared token, waits for the
 * scan and every upload task, then closes. All properties raise change notifications for data
 * binding.
 */
using System;
using System.Windows;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SELLEVEX;
using Newtonsoft.Json.Linq;

namespace storeeditor
{
	public partial class UploaderStatusWindow : Window, INotifyPropertyChanged
	{
		public ObservableCollection<UploaderStatusLine> Lines { get; } = new ObservableCollection<UploaderStatusLine>();
		private readonly List<Task> UploadTasks = new List<Task>();
		private readonly CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();
		private Task ScanTask;

		public UploaderStatusWindow()
		{
			InitializeComponent();
			DataContext = this;
		}

		private string fDestinationUri;
		public string DestinationUri
		{
			get => fDestinationUri;
			set
			{
				fDestinationUri = value;
				NotifyPropertyChanged();
			}
		}

		public string ComposedTitle => "Uploader - to " + DestinationUri;

		private string fProgress;
		public string Progress
		{
			get => fProgress;
			set
			{
				fProgress = value;
				NotifyPropertyChanged();
			}
		}

		private string fState;
		public string State
		{
			get => fState;
			set
			{
				fState = value;
				NotifyPropertyChanged();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private void ListView_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
		}

		private void Button_All_Click(object sender, RoutedEventArgs e)
		{
			// The All, None and Invert buttons change only IsChecked. The next scan recomputes it.
			foreach (UploaderStatusLine line in Lines) line.IsChecked = true;
		}

		private void Button_None_Click(object sender, RoutedEventArgs e)
		{
			foreach (UploaderStatusLine line in Lines) line.IsChecked = false;
		}

		private void Button_Invert_Click(object sender, RoutedEventArgs e)
		{
			foreach (UploaderStatusLine line in Lines) line.IsChecked = !line.IsChecked;
		}

		private void Button_Scan_Click(object sender, RoutedEventArgs e)
		{
			State = "scanning";
			ScanTask = Task.Run(() =>
			{
				TConnection dstConnection = MCService.ConnectToIMBOnURI(new Uri(DestinationUri), "StoreEditor-Uploader", V.VERSION, "world", "", false);
				if (dstConnection.Connect(true))
				{
					TWDData dstData = new TWDData(dstConnection, "data");
					TWDBin dstBin = null;
					TWDData srcData = null;
					TWDBin srcBin = null;
					JObject stats = null;
					foreach (UploaderStatusLine line in Lines)
					{
						Uri uri = new Uri(line.Header);
						string serverAddress = uri.Scheme + "://" + uri.Authority;
						if ((srcData == null) || (!srcData.Connection.RemoteURI().GetLeftPart(UriPartial.Authority).Equals(serverAddress, StringComparison.OrdinalIgnoreCase)))
						{
							srcData?.Cleanup(true);
							srcData = null;
							TConnection srcConnection = MCService.ConnectToIMBOnURI(new Uri(serverAddress), "StoreEditor-Uploader", V.VERSION, "world", "", false);
							if (srcConnection.Connect(true))
							{
								srcData = new TWDData(srcConnection, "data");
								// The cached bin and statistics belong to the previous server, so
								// they are dropped. If the connect fails, srcData stays null, the
								// line is skipped, and the next line tries to connect again.
								srcBin = null;
								stats = null;
							}
						}

						if (srcData != null)
						{
							string contentName = Uri.UnescapeDataString(uri.PathAndQuery.Split('/', StringSplitOptions.RemoveEmptyEntries)[2]);
							// Bins are reused while consecutive lines name the same bin, ignoring
							// case. Statistics are requested once per source bin.
							if ((dstBin == null) || (!line.Bin.Equals(dstBin.Name, StringComparison.OrdinalIgnoreCase)))
							{
								dstBin = dstData.GetBin(line.Bin, true);
							}
							if ((srcBin == null) || (!line.Bin.Equals(srcBin.Name, StringComparison.OrdinalIgnoreCase)))
							{
								srcBin = srcData.GetBin(line.Bin, true);
								stats = TWDData.RequestStatistics(srcBin.EventEntry);
							}
							if (stats != null)
							{
								// Each top-level property is treated as one client's report. Size
								// comes from bins[line.Bin].<section>[contentName]["sizeObjects"],
								// where the section is "collections", "keyvaluesets" or "matrices"
								// according to the type. When several reports match, the last one
								// wins. An unknown type or a missing entry leaves Size unchanged.
								foreach (KeyValuePair<string, JToken> property in stats)
								{
									if (property.Value is JObject clientObject)
									{
										if (clientObject["bins"] is JObject binsObject)
										{
											if (binsObject[line.Bin] is JObject binObject)
											{
												switch (line.Type)
												{
													case "collection":
														if (binObject["collections"] is JObject collectionsObject)
														{
															if (collectionsObject.ContainsKey(contentName))
															{
																if (collectionsObject[contentName] is JObject collectionObject)
																{
																	line.Size = (long)collectionObject["sizeObjects"];
																}
															}
														}
														break;
													case "key/value set":
														if (binObject["keyvaluesets"] is JObject keyvaluesetsObject)
														{
															if (keyvaluesetsObject.ContainsKey(contentName))
															{
																if (keyvaluesetsObject[contentName] is JObject keyvaluesetObject)
																{
																	line.Size = (long)keyvaluesetObject["sizeObjects"];
																}
															}
														}
														break;
													case "matrix":
														if (binObject["matrices"] is JObject matricesObject)
														{
															if (matricesObject.ContainsKey(contentName))
															{
																if (matricesObject[contentName] is JObject matrixObject)
																{
																	line.Size = (long)matrixObject["sizeObjects"];
																}
															}
														}
														break;
												}
											}
										}
									}
								}
							}

							// Fingerprints are compared as hex strings, and the line is checked
							// only when they differ, so "1A2B" against "1A2B" stays unchecked.
							// Content absent at the destination shows "-" and is checked only if
							// Size is above 0.
							switch (line.Type)
							{
								case "collection":
								{
									ulong srcFingerprint = srcBin.GetCollection<object>(contentName).Fingerprint();
									line.SrcFingerprint = $"{srcFingerprint:X}";
									if (dstBin.CollectionExists(contentName))
									{
										ulong dstFingerprint = dstBin.GetCollection<object>(contentName).Fingerprint();
										line.DstFingerprint = $"{dstFingerprint:X}";
										line.IsChecked = line.SrcFingerprint != line.DstFingerprint;
									}
									else
									{
										line.DstFingerprint = "-";
										line.IsChecked = line.Size > 0;
									}

									break;
								}
								case "key/value set":
								{
									ulong srcFingerprint = srcBin.GetKeyValueSet(contentName).Fingerprint();
									line.SrcFingerprint = $"{srcFingerprint:X}";
									if (dstBin.KeyValueSetExists(contentName))
									{
										ulong dstFingerprint = dstBin.GetKeyValueSet(contentName).Fingerprint();
										line.DstFingerprint = $"{dstFingerprint:X}";
										line.IsChecked = line.SrcFingerprint != line.DstFingerprint;
									}
									else
									{
										line.DstFingerprint = "-";
										line.IsChecked = line.Size > 0;
									}

									break;
								}
								case "matrix":
								{
									ulong srcFingerprint = srcBin.GetMatrixDouble(contentName).Fingerprint();
									line.SrcFingerprint = $"{srcFingerprint:X}";
									if (dstBin.MatrixExists(contentName))
									{
										ulong dstFingerprint = dstBin.GetMatrixDouble(contentName).Fingerprint();
										line.DstFingerprint = $"{dstFingerprint:X}";
										line.IsChecked = line.SrcFingerprint != line.DstFingerprint;
									}
									else
									{
										line.DstFingerprint = "-";
										line.IsChecked = line.Size > 0;
									}

									break;
								}
							}
						}

						// Cancellation is checked only after a line is fully processed, so the
						// current line always completes.
						if (CancellationTokenSource.IsCancellationRequested)
						{
							break;
						}
					}

					srcData?.Cleanup(true);
					dstData.Cleanup(true);

					// A cancelled scan does not overwrite the State set by Cancel.
					if (!CancellationTokenSource.IsCancellationRequested)
					{
						State = "done scanning";
					}
				}
				else
				{
					State = "could not connect to destination";
				}
			});
			// This continuation runs only when the task faults, for example from URI parsing, a
			// short path or a failed cast. Setting the fault state is all it does.
			ScanTask.ContinueWith(t => State = "scan failed", TaskContinuationOptions.OnlyOnFaulted);
		}

		private void Button_Upload_Click(object sender, RoutedEventArgs e)
		{
			// Each click starts another concurrent task. It is kept in UploadTasks so Cancel can
			// wait for it.
			UploadTasks.Add(Task.Run(() => UploadCheckedLines()));
		}

		private void Button_Cancel_Click(object sender, RoutedEventArgs e)
		{
			State = "cancelling";
			// The token is never reset, so it stays cancelled until the window closes. The waits
			// swallow AggregateException, so a faulted scan or upload does not stop the window
			// from closing.
			CancellationTokenSource.Cancel();
			try
			{
				ScanTask?.Wait();
			}
			catch (AggregateException)
			{
			}
			foreach (Task task in UploadTasks)
			{
				try
				{
					task.Wait();
				}
				catch (AggregateException)
				{
				}
			}
			State = "stopped";
			Close();
		}
	}


	/// <summary>
	/// One row of the status list. Every setter raises a change notification so the ListView
	/// updates when the scan task writes Size, fingerprints or IsChecked.
	/// </summary>
	public class UploaderStatusLine : NotifyPropertyChangedBase
	{
		private bool fIsChecked;
		public bool IsChecked
		{
			get => fIsChecked;
			set
			{
				fIsChecked = value;
				NotifyPropertyChanged();
			}
		}

		private string fHeader;
		public string Header
		{
			get => fHeader;
			set
			{
				fHeader = value;
				NotifyPropertyChanged();
			}
		}

		private string fBin;
		public string Bin
		{
			get => fBin;
			set
			{
				fBin = value;
				NotifyPropertyChanged();
			}
		}

		private string fType;
		public string Type
		{
			get => fType;
			set
			{
				fType = value;
				NotifyPropertyChanged();
			}
		}

		private long fSize;
		public long Size
		{
			get => fSize;
			set
			{
				fSize = value;
				NotifyPropertyChanged();
			}
		}

		private string fSrcFingerprint;
		public string SrcFingerprint
		{
			get => fSrcFingerprint;
			set
			{
				fSrcFingerprint = value;
				NotifyPropertyChanged();
			}
		}

		private string fDstFingerprint;
		public string DstFingerprint
		{
			get => fDstFingerprint;
			set
			{
				fDstFingerprint = value;
				NotifyPropertyChanged();
			}
		}

		private string fProgress;
		public string Progress
		{
			get => fProgress;
			set
			{
				fProgress = value;
				NotifyPropertyChanged();
			}
		}
	}
}
