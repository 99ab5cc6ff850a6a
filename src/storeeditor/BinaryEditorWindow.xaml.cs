/*
 * Shows and replaces a byte array: assigning Data recomputes every displayed value, namely a
 * readable size, the Base64 text, a four-byte signature and, if the bytes decode as a bitmap, the
 * image and its pixel size. The window binds to itself and each property raises PropertyChanged,
 * so the view refreshes on every assignment. Loading a file goes through the same Data setter, and
 * saving re-encodes the decoded image as PNG. OK and Cancel set DialogResult, so the caller can
 * read Data back after a true result.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace storeeditor
{
    public partial class BinaryEditorWindow : Window, INotifyPropertyChanged
    {
        private byte[] fData;

        private string fSizeInBytes = "";
        private string fSignatureBytes = "";
        private string fBase64Text = "";
        private BitmapImage fPngImageSource;
        private string fImageSize = "";

        /// <summary>
        /// Unit names indexed by how many times ReadableBytesSize divided by 1024; TB is the last
        /// and also caps the loop.
        /// </summary>
        static readonly string[] BYTES_SIZE_UNITS = new string[] { "bytes", "kB", "MB", "GB", "TB" };

        public BinaryEditorWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        public byte[] Data
        {
            get => fData;
            set
            {
                fData = value;
                NotifyPropertyChanged( nameof( Data ) );

                // Shows both forms, e.g. 5000 bytes becomes "4.9 kB (5000 bytes)"; null shows
                // "<null>".
                SizeInBytes = fData != null ? $"{ReadableBytesSize( (ulong)fData.Length )} ({fData.Length} bytes)" : "<null>";
                Base64Text = fData != null ? Convert.ToBase64String( fData ) : "";

                if( fData != null )
                {
                    try
                    {
                        // Any format WPF can decode is accepted, not just PNG; a decode failure is
                        // caught and leaves no image, which the PngImageSource setter shows as
                        // "<not an image>".
                        BitmapImage image = new BitmapImage();
                        using( MemoryStream stream = new MemoryStream( fData ) )
                        {
                            stream.Position = 0;
                            image.BeginInit();
                            image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            // OnLoad reads all pixels during EndInit, so the stream can be
                            // disposed when the using block ends.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.UriSource = null;
                            image.StreamSource = stream;
                            image.EndInit();
                        }
                        // Freezing makes the image read-only so bindings can share it, including
                        // across threads.
                        image.Freeze();
                        PngImageSource = image;
                    }
                    catch
                    {
                        PngImageSource = null;
                    }

                    // The first four bytes are rendered one by one through ConvertToSignatureByte;
                    // shorter arrays get a marker text instead.
                    if( fData.Length >= 4 )
                        SignatureBytes = ConvertToSignatureByte( fData[0] ) + ConvertToSignatureByte( fData[1] ) + ConvertToSignatureByte( fData[2] ) + ConvertToSignatureByte( fData[3] );
                    else
                        SignatureBytes = "size < 4";
                }
                else
                {
                    SignatureBytes = "";
                    PngImageSource = null;
                }
            }
        }

        public string SizeInBytes
        {
            get => fSizeInBytes;
            set
            {
                fSizeInBytes = value;
                NotifyPropertyChanged( nameof( SizeInBytes ) );
            }
        }

        public string SignatureBytes
        {
            get => fSignatureBytes;
            set
            {
                fSignatureBytes = value;
                NotifyPropertyChanged( nameof( SignatureBytes ) );
            }
        }

        public string Base64Text
        {
            get => fBase64Text;
            set
            {
                fBase64Text = value;
                NotifyPropertyChanged( nameof( Base64Text ) );
            }
        }
        public BitmapImage PngImageSource
        {
            get => fPngImageSource;
            set
            {
                fPngImageSource = value;
                NotifyPropertyChanged( nameof( PngImageSource ) );
                // ImageSize is set together with the image, so it never shows dimensions from an
                // earlier value.
                ImageSize = fPngImageSource != null ? $"{fPngImageSource.PixelWidth} x {fPngImageSource.PixelHeight}" : "<not an image>";
            }
        }
        public string ImageSize
        {
            get => fImageSize;
            set
            {
                fImageSize = value;
                NotifyPropertyChanged( nameof( ImageSize ) );
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged( [CallerMemberName] string propertyName = "" )
        {
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }

        #endregion

        /// <summary>
        /// Divides by 1024 only while the value is at least 2048, so up to 2047 of a unit stays in
        /// that unit: 1500 gives "1500 bytes", while 3,000,000 becomes 2929.7 and then 2.86, giving
        /// "2.9 MB". Values below 20 in a larger unit keep one decimal; all others are rounded to
        /// whole numbers.
        /// </summary>
        private string ReadableBytesSize( UInt64 aSize )
        {
            double dsize = aSize;
            int i = 0;
            while( dsize >= 2048 && i < BYTES_SIZE_UNITS.Length - 1 )
            {
                ++i;
                dsize /= 1024.0;
            }

            string result = ( dsize < 20 && i > 0 ? dsize.ToString( "N1" ) : Math.Round( dsize ).ToString() );
            result += " " + BYTES_SIZE_UNITS[i];
            return result;
        }

        private string ConvertToSignatureByte( byte aByte )
        {
            // Bytes 33 to 127 print as their character; all others, including space and control
            // bytes, print as two hex digits in angle brackets, e.g. 10 becomes "<0A>".
            if( aByte > 32 && aByte < 128 )
                return $"{Convert.ToChar( aByte )}";
            else
                return $"<{aByte:X2}>";
        }

        private void LoadImage_Button_Click( object sender, RoutedEventArgs e )
        {
            var ofd = new OpenFileDialog();
            ofd.InitialDirectory = "";
            ofd.CheckFileExists = true;
            ofd.CheckPathExists = true;
            ofd.DefaultExt = ".png";
            ofd.Filter = "Image Files|*.jpg;*.jpeg;*.png;*.gif;*.tif;|All files (*.*)|*.*";

            if( ofd.ShowDialog() == true )
            {
                // Assigning through Data refreshes size, Base64, signature and preview in one
                // step.
                Data = File.ReadAllBytes( ofd.FileName );
            }
        }

        private void SaveImage_Button_Click( object sender, RoutedEventArgs e )
        {
            SaveFileDialog ofd = new SaveFileDialog();
            ofd.InitialDirectory = "";
            ofd.FileName = "";
            ofd.CheckFileExists = false;
            ofd.CheckPathExists = true;
            ofd.OverwritePrompt = true;
            ofd.DefaultExt = ".png";
            ofd.Filter = "PNG file (*.png)|*.png|All files (*.*)|*.*";

            bool? result = ofd.ShowDialog();
            // Saving needs a decoded image, so data that did not decode is not written; the image
            // is re-encoded as PNG whatever its source format.
            if( result == true && PngImageSource != null )
            {
                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add( BitmapFrame.Create( PngImageSource ) );

                // FileMode.Create truncates an existing file, which the dialog's overwrite prompt
                // has already confirmed.
                using( FileStream fileStream = new FileStream( ofd.FileName, FileMode.Create ) )
                {
                    encoder.Save( fileStream );
                }
            }
        }

        private void OK_Button_Click( object sender, RoutedEventArgs e )
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Button_Click( object sender, RoutedEventArgs e )
        {
            DialogResult = false;
            Close();
        }
    }
}
