/*
 * Holds the state of one image variant of a given size: its URL, downloaded bitmap, and error and
 * in-flight flags. Whether it is set or loaded is derived from a non-null URL or bitmap, so no
 * separate flag needs to be kept in sync.
 */
using System.Windows.Media.Imaging;

namespace FlexiBox
{
    public class FlexiImageModel
    {

        public enum Size { thumb, small, medium, large };
        /// <summary>
        /// Must equal the number of Size members; the view model sizes its array with it and casts
        /// each index back to a Size.
        /// </summary>
        public const int NumModeSizes = 4;

        Size size;
        string url;
        BitmapImage bitmapImage;
        bool error;
        bool retrieving;


        public Size ImageSize
        {
            get { return this.size; }
            set { this.size = value; }
        }

        public string Url
        {
            get { return this.url; }
            set { this.url = value; }
        }

        public BitmapImage Bitmap
        {
            get { return this.bitmapImage; }
            set { this.bitmapImage = value; }
        }

        public bool IsSet
        {
            get { return (this.Url != null); }
        }

        public bool IsLoaded
        {
            get { return (this.Bitmap != null); }
        }

        public bool IsError
        {
            get { return this.error; }
            set { this.error = value; }
        }

        public bool IsRetrieving
        {
            get { return this.retrieving; }
            set { this.retrieving = value; }
        }

        public FlexiImageModel(Size s)
        {
            ImageSize = s;
        }

    }
}
