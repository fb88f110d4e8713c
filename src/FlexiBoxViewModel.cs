/*
 * Drives a resizable image box inside a browser-hosted Silverlight plugin. The constructor reads
 * the plugin element's HTML width and height and its init parameters (up to four size URLs, a
 * starting mode, a border and a preload switch), then starts fetching the first displayable image.
 * Downloads run through WebClient; each completion stores the bitmap, calls LoadImage to switch
 * the display if the requested size is ready, and chains the next preload. sizeMode is the size
 * shown and newSizeMode the one requested. LoadImage sets sizeMode after construction, resizes the
 * plugin element to the image plus its border and raises binding notifications.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net;
using System.Windows.Browser;

namespace FlexiBox
{
    /// <summary>
    /// Shared INotifyPropertyChanged plumbing, so views bound to a derived model refresh when a
    /// property name is raised.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string info)
        {

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Raising with a null name signals that every property of the object may have changed.
        /// </summary>
        public void NotifyPropertyChanged()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(null));
        }

    }



    public class FlexiBoxViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts true so the busy indicator shows until LoadImage first displays an image; it
        /// stays true if no image ever loads.
        /// </summary>
        bool isBusy = true;
        /// <summary>
        /// False until the first image is shown, which lets LoadImage run once even when the
        /// requested size equals the current one.
        /// </summary>
        bool imageLoaded = false;

        /// <summary>
        /// Plugin size in pixels, read from the HTML element at construction; ResizeControl
        /// compares against it to skip redundant attribute writes.
        /// </summary>
        double controllWidth = 0;
        double controllHeight = 0;

        /// <summary>
        /// sizeMode indexes images for the displayed bitmap; newSizeMode is the size last asked
        /// for, and it becomes sizeMode once its bitmap is ready.
        /// </summary>
        FlexiImageModel.Size sizeMode = FlexiImageModel.Size.small;
        FlexiImageModel.Size newSizeMode = FlexiImageModel.Size.small;

        Color borderColor;

        double borderSize = 3;

        /// <summary>
        /// When true, each finished download triggers the fetch of another set but unloaded image;
        /// RetrieveNextImage turns it off once none remain.
        /// </summary>
        bool preLoadImages = true;

        Visibility expandVisible = Visibility.Collapsed;
        Visibility contractVisible = Visibility.Collapsed;
        string busyStatus = "Loading image";

        /// <summary>
        /// Indexed by (int)FlexiImageModel.Size, one entry per size, each filled in the
        /// constructor.
        /// </summary>
        FlexiImageModel[] images = new FlexiImageModel[FlexiImageModel.NumModeSizes];

        public bool IsBusy
        {
            get { return this.isBusy; }
            set
            {
                this.isBusy = value;
                NotifyPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Same width on all four sides; ResizeControl adds it twice to each image dimension.
        /// </summary>
        public Thickness BorderThickness
        {
            get { return new Thickness(borderSize, borderSize, borderSize, borderSize); }
        }

        public Color BorderColor
        {
            get { return this.borderColor; }
        }

        public SolidColorBrush BorderBrush
        {
            get { return new SolidColorBrush(BorderColor); }
        }

        public Visibility ExpandVisible
        {
            get { return this.expandVisible; }
            set
            {
                this.expandVisible = value;
                NotifyPropertyChanged("ExpandVisible");
            }
        }

        public Visibility ContractVisible
        {
            get { return this.contractVisible; }
            set
            {
                this.contractVisible = value;
                NotifyPropertyChanged("ContractVisible");
            }

        }

        /// <summary>
        /// Null until the bitmap for sizeMode has been downloaded.
        /// </summary>
        public BitmapImage DisplayedImage
        {
            get { return images[(int)sizeMode].Bitmap; }

        }

        public string BusyStatus
        {
            get { return this.busyStatus; }
            set
            {
                this.busyStatus = value;
                NotifyPropertyChanged("BusyStatus");
            }
        }


        /// <summary>
        /// The array is filled before the init params are parsed, so the URL parameters have
        /// entries to write into.
        /// </summary>
        public FlexiBoxViewModel()
        {
            borderColor = Color.FromArgb(255, 51, 51, 51);
            controllWidth = GetDimensionPixelValue("width");
            controllHeight = GetDimensionPixelValue("height");

            for (int i = 0; i < FlexiImageModel.NumModeSizes; i++)
            {
                images[i] = new FlexiImageModel((FlexiImageModel.Size)i);
            }

            foreach ( string key in Application.Current.Host.InitParams.Keys)
           {
                ParseExternalParam(key, Application.Current.Host.InitParams[key]);
            }
            ProcessInitialImage();
        }

        /// <summary>
        /// Falls back when the requested mode has no URL: first to thumb, then to the next bigger
        /// set size. Example: mode=small with only medium_url set tries thumb (unset) and then
        /// picks medium. If no URL is set at all, NextBiggerImage returns thumb and ProcessImage
        /// does nothing.
        /// </summary>
        private void ProcessInitialImage()
        {
            try
            {
                if (!images[(int)sizeMode].IsSet)
                {
                    sizeMode = FlexiImageModel.Size.thumb;
                    if (!images[(int)sizeMode].IsSet)
                        sizeMode = NextBiggerImage(sizeMode);
                }
                newSizeMode = sizeMode;
                ProcessImage(sizeMode, true);
            }
            catch { }
        }


        /// <summary>
        /// Moves to the next larger size that has a URL and does nothing at the largest; if that
        /// bitmap still has to be downloaded, the switch happens later in LoadImage.
        /// </summary>
        public void Expand()
        {
            FlexiImageModel.Size bigger = NextBiggerImage(sizeMode);
            if (bigger != sizeMode)
                ProcessImage(bigger, true);
        }
        public void Contract()
        {
            FlexiImageModel.Size smaller = NextSmallerImage(sizeMode);
            if (smaller != sizeMode)
                ProcessImage(smaller, true);
        }
        /// <summary>
        /// A loadImage of true means the size should become the displayed one, while false (from
        /// preloading) only fetches the bitmap. Unset sizes and sizes already marked as errored are
        /// ignored, so a failed size is not requested again.
        /// </summary>
        private void ProcessImage(FlexiImageModel.Size size, bool loadImage)
        {
            if (images[(int)size].IsSet && !images[(int)size].IsError)
            {
                if (loadImage)
                    newSizeMode = size;

                if (!images[(int)size].IsLoaded)
                {
                    RetrieveImage(size);
                }
                else
                {
                    if (loadImage)
                    {
                        newSizeMode = size;
                        LoadImage();
                    }
                }
            }
        }

        /// <summary>
        /// The IsRetrieving guard stops a second request for the same size while one is in flight,
        /// and the size is passed as user state so the completion handler knows which entry to
        /// fill. A failure to build the URI or start the request marks the entry as errored.
        /// </summary>
        private void RetrieveImage(FlexiImageModel.Size size)
        {
            try
            {
                if (!images[(int)size].IsRetrieving)
                {
                    Uri imageUri = GetImageUri(size);
                    images[(int)size].IsRetrieving = true;
                    WebClient webClient = new WebClient();
                    webClient.OpenReadCompleted += new OpenReadCompletedEventHandler(webClient_OpenReadCompleted);
                    webClient.OpenReadAsync(imageUri, size);
                }
            }
            catch (System.Exception)
            {
                images[(int)size].IsError = true;
            }
        }

        /// <summary>
        /// Runs when a download finishes, for preloads as well as for requested sizes. A
        /// cancellation, network error or undecodable stream marks the entry as errored and sets an
        /// error status. IsRetrieving is cleared in every case before LoadImage and the preload
        /// chain run, so RetrieveNextImage can move on to other entries.
        /// </summary>
        void webClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // Only a fallback, since RetrieveImage always passes the size as user state.
            FlexiImageModel.Size size = newSizeMode;

            if (e.UserState is FlexiImageModel.Size)
                size = (FlexiImageModel.Size)e.UserState;

            try
            {
                if (e.Cancelled || e.Error != null)
                    throw new System.Exception("Error downloading image");


                BitmapImage bitmapImage = new BitmapImage();

                bitmapImage.SetSource(e.Result);
                e.Result.Close();
                images[(int)size].Bitmap = bitmapImage;
                images[(int)size].IsError = false;

            }
            catch
            {
                images[(int)size].IsError = true;
                BusyStatus = "Error loading image";
            }
            images[(int)size].IsRetrieving = false;
            LoadImage();
            RetrieveNextImage();
    }

        /// <summary>
        /// Shows newSizeMode if its bitmap is ready; otherwise it returns, and a later download
        /// completion calls it again. It also returns when the requested size is already displayed,
        /// except for the first image.
        /// </summary>
        private void LoadImage()
        {
            if ((imageLoaded && sizeMode == newSizeMode)
                    || images[(int)newSizeMode].IsError
                    || ! images[(int)newSizeMode].IsLoaded)
                return;

                sizeMode = newSizeMode;
                imageLoaded = true;

                // Each button shows only when a set size exists in its direction. Example: with
                // only thumb and large set and large shown, contract is visible and expand is
                // collapsed.
                ContractVisible = (sizeMode != NextSmallerImage(sizeMode)) ? Visibility.Visible : Visibility.Collapsed;
                ExpandVisible = (sizeMode != NextBiggerImage(sizeMode)) ? Visibility.Visible : Visibility.Collapsed;
                ResizeControl();
                NotifyPropertyChanged("DisplayedImage");
                IsBusy = false;
        }

        /// <summary>
        /// Sizes the HTML plugin element to the bitmap plus a border on each side, with a floor of
        /// 20 pixels. Example: a 100x60 image with a border of 3 gives 106x66.
        /// </summary>
        private void ResizeControl()
        {
            if (!images[(int)sizeMode].IsLoaded)
                return;

            double newHeight = Math.Max(20, 2 * borderSize + images[(int)sizeMode].Bitmap.PixelHeight);
            double newWidth = Math.Max(20, 2 * borderSize + images[(int)sizeMode].Bitmap.PixelWidth);
            if (controllWidth != newWidth)
            {
                controllWidth = newWidth;
                SetDimensionPixelValue("width", controllWidth);
            }

            if (controllHeight != newHeight)
            {
                controllHeight = newHeight;
                SetDimensionPixelValue("height", controllHeight);
            }
        }

        /// <summary>
        /// Preloads one image at a time: it starts the first set, unloaded, non-failed and idle
        /// entry and returns, and that download's completion calls back here for the next one. When
        /// none qualify, preloading is switched off and stays off.
        /// </summary>
        private void RetrieveNextImage()
        {
            if (!preLoadImages)
                return;
            preLoadImages = false;
            
            foreach (FlexiImageModel im in images)
            {
                if (im.IsSet && !im.IsLoaded && !im.IsError && !im.IsRetrieving)
                {
                    preLoadImages = true;
                    ProcessImage(im.ImageSize, false);
                    return;
                }
            }
            return;

        }

        /// <summary>
        /// Absolute URLs are used as given; relative ones resolve against the directory of the
        /// hosting page.
        /// </summary>
        private Uri GetImageUri(FlexiImageModel.Size size)
        {

            Uri imageUri = new Uri(images[(int)size].Url, UriKind.RelativeOrAbsolute);
            if (imageUri.IsAbsoluteUri)
                return imageUri;

            // this hokery pokery is because Uri(BaseUri, String)
            // does not handle relative uri's with a query string
            // so instead, we need to clear the query string out
            // and then combine it manually with the base uri

            UriBuilder uriBuilder = new UriBuilder(HtmlPage.Document.DocumentUri);
            uriBuilder.Fragment = null;
            uriBuilder.Query = null;

            // Keeps the path up to and including its last slash, so /gallery/page.html becomes
            // /gallery/. A path whose only slash is its first character is left unchanged.
            int slash = uriBuilder.Path.LastIndexOf('/');
            if (slash > 0)
                uriBuilder.Path = uriBuilder.Path.Substring(0, slash + 1);

            return new Uri(uriBuilder.Uri, imageUri);

        }

        /// <summary>
        /// Returns the first larger size that has a URL, or the input size when there is none,
        /// which callers treat as no move.
        /// </summary>
        private FlexiImageModel.Size NextBiggerImage(FlexiImageModel.Size size)
        {
            int index = (int)size;
            while (index < (FlexiImageModel.NumModeSizes - 1))
            {
                index++;
                if (images[index].IsSet)
                    return (FlexiImageModel.Size)index;
            }
            return size;
        }

        /// <summary>
        /// Mirror of NextBiggerImage toward thumb, returning the input size when no smaller entry
        /// has a URL.
        /// </summary>
        private FlexiImageModel.Size NextSmallerImage(FlexiImageModel.Size size)
        {
            int index = (int)size;
            while (index > 0)
            {
                index--;
                if (images[index].IsSet)
                    return (FlexiImageModel.Size)index;
            }
            return size;
        }
        /// <summary>
        /// Keys and mode values match case-insensitively, and unknown keys or mode values are
        /// ignored. A parse failure for border or preload is swallowed, which leaves the default in
        /// place.
        /// </summary>
        private void ParseExternalParam(string key, string value)
        {
            try
            {
                if (string.Compare("mode", key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (string.Compare("thumb", value, StringComparison.OrdinalIgnoreCase) == 0)
                        sizeMode = FlexiImageModel.Size.thumb;
                    else if (string.Compare("small", value, StringComparison.OrdinalIgnoreCase) == 0)
                        sizeMode = FlexiImageModel.Size.small;
                    else if (string.Compare("medium", value, StringComparison.OrdinalIgnoreCase) == 0)
                        sizeMode = FlexiImageModel.Size.medium;
                    else if (string.Compare("large", value, StringComparison.OrdinalIgnoreCase) == 0)
                        sizeMode = FlexiImageModel.Size.large;
                }
                else if (string.Compare("thumb_url", key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    images[(int)FlexiImageModel.Size.thumb].Url = value;
                }
                else if (string.Compare("small_url", key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    images[(int)FlexiImageModel.Size.small].Url = value;
                }
                else if (string.Compare("medium_url", key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    images[(int)FlexiImageModel.Size.medium].Url = value;
                }
                else if (string.Compare("large_url", key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    images[(int)FlexiImageModel.Size.large].Url = value;
                }
                else if (string.Compare("border", key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                       borderSize = Double.Parse(value);
                }
                else if (string.Compare("border_color", key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // ToColor gives opaque black for a string it cannot convert.
                    borderColor = value.ToColor();

                }
                else if (string.Compare("preload", key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    preLoadImages = Boolean.Parse(value);
                }
            }
            catch { }
            


        }
        /// <summary>
        /// Reads the plugin's HTML width or height attribute as pixels and accepts a trailing px;
        /// an empty, missing or non-numeric value such as a percentage gives 0.
        /// </summary>
        private double GetDimensionPixelValue(string style)
        {
            double value = 0;
            try
            {
                string size = HtmlPage.Plugin.GetAttribute(style);
                if (String.IsNullOrEmpty(size))
                    return 0;
                if (size.EndsWith("px"))
                    size = size.Substring(0, size.Length - 2);
                value = Double.Parse(size);
            }
            catch
            {
                value = 0;
            }
            return value;
        }
        /// <summary>
        /// Writes the value back rounded to whole pixels with a px suffix, so 105.6 becomes 106px.
        /// </summary>
        private void SetDimensionPixelValue(string style, double value)
        {
             HtmlPage.Plugin.SetAttribute(style, ((int)Math.Round(value)).ToString() + "px");
        }
    }






}
