/*
 * Supplies shared, bindable size values for the UI: SizeManager holds one FontSizeManager and one
 * DialogManager, and Instance gives a lazily created shared SizeManager. Each setter stores its
 * value and raises a change notification by property name, so bindings to paths such as
 * FontSize.H1 refresh. FontSizeManager derives every other font size from Normal in
 * UpdateFontSize, and its constructor runs that method, so all sizes are set before any binding
 * reads them.
 */
using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.Styles
{
    public class SizeManager : BindableBase
    {
        private FontSizeManager _fontSize;
        public FontSizeManager FontSize
        {
            get { return _fontSize; }
            set
            {
                _fontSize = value;
                OnPropertyChanged("FontSize");
            }
        }

        private DialogManager _dialog;
        public DialogManager Dialog
        {
            get { return _dialog; }
            set
            {
                _dialog = value;
                OnPropertyChanged("Dialog");
            }
        }

        /// <summary>
        /// Created by the first read of Instance; the public constructor can still make separate
        /// SizeManager objects that do not share it.
        /// </summary>
        static SizeManager _instance;

        public SizeManager()
        {
            FontSize = new FontSizeManager();
            Dialog = new DialogManager();
        }

        public static SizeManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SizeManager();
                }
                return _instance;
            }
        }
    }

    public class FontSizeManager : BindableBase
    {
        /// <summary>
        /// The constructor's call to UpdateFontSize replaces this 14 with 13 before any getter can
        /// run, so Normal starts at 13.
        /// </summary>
        private double _normal = 14;
        public double Normal
        {
            get { return _normal; }
            set
            {
                _normal = value;
                OnPropertyChanged("Normal");

                UpdateFontSize();
            }
        }

        private double _large;
        public double Large
        {
            get { return _large; }
            set
            {
                _large = value;
                OnPropertyChanged("Large");
            }
        }

        private double _small;
        public double Small
        {
            get { return _small; }
            set
            {
                _small = value;
                OnPropertyChanged("Small");
            }
        }

        private double _h1;
        public double H1
        {
            get { return _h1; }
            set
            {
                _h1 = value;
                OnPropertyChanged("H1");
            }
        }

        private double _h2;
        public double H2
        {
            get { return _h2; }
            set
            {
                _h2 = value;
                OnPropertyChanged("H2");
            }
        }

        private double _h3;
        public double H3
        {
            get { return _h3; }
            set
            {
                _h3 = value;
                OnPropertyChanged("H3");
            }
        }

        private double _h4;
        public double H4
        {
            get { return _h4; }
            set
            {
                _h4 = value;
                OnPropertyChanged("H4");
            }
        }

        private double _h5;
        public double H5
        {
            get { return _h5; }
            set
            {
                _h5 = value;
                OnPropertyChanged("H5");
            }
        }

        private double _h6;
        public double H6
        {
            get { return _h6; }
            set
            {
                _h6 = value;
                OnPropertyChanged("H6");
            }
        }

        public FontSizeManager()
        {
            UpdateFontSize();
        }

        /// <summary>
        /// Writes 13 straight into the backing field, with no Normal change notification, then sets
        /// each derived size through its setter so each raises its own notification. With 13 the
        /// results are roughly: Large 26, Small 7.8, H1 23.4, H2 20.8, H3 18.2, H4 14.3, H5 11.7,
        /// H6 9.1.
        /// </summary>
        void UpdateFontSize()
        {
            _normal = 13;
            Large = Normal * 2;
            Small = Normal * 0.6;
            H1 = Normal * 1.8;
            H2 = Normal * 1.6;
            H3 = Normal * 1.4;
            H4 = Normal * 1.1;
            H5 = Normal * 0.9;
            H6 = Normal * 0.7;
        }
    }

    public class DialogManager : BindableBase
    {
        /// <summary>
        /// Default dialog size of 890 by 560; unlike the font sizes, nothing derives these values
        /// or recomputes them.
        /// </summary>
        private double _width = 890;
        public double Width
        {
            get { return _width; }
            set
            {
                _width = value;
                OnPropertyChanged("Width");
            }
        }

        private double _height = 560;
        public double Height
        {
            get { return _height; }
            set
            {
                _height = value;
                OnPropertyChanged("Height");
            }
        }
    }
}
