/*
 * Provides the base for layers that draw a weather radar or satellite image read from a binary
 * file in the local store's EasyWeather folder. The constructor picks a colour table by image
 * type, computes visibility from the Settings singleton and subscribes to its change event. Each
 * settings change then recomputes visibility, which opens or closes the input file to match.
 * Opening validates a 24-byte header and stores its values in protected fields. It then leaves the
 * reader just past the header for InitFileDependentResources and the subclass's Draw.
 */
using EasyCore.Geography;
using System;
using System.IO;

namespace EasyCore
{
    /// <summary>
    /// The constructor takes blue, green and red in that order, so RGBTriple(1, 2, 3) sets _b = 1,
    /// _g = 2 and _r = 3. The colour tables below are written in that blue-first order.
    /// </summary>
    public struct RGBTriple
    {
        public byte _r;
        public byte _g;
        public byte _b;

        public RGBTriple(byte b, byte g, byte r)
        {
            _r = r;
            _g = g;
            _b = b;
        }
    }

    public abstract class RadarSatelliteLayer : ILayer
    {
        public enum ImageType
        {
            RADAR,
            SATELLITE
        }

        protected RadarSatelliteLayer.ImageType _imageType;

        protected Map _parentMap;

        /// <summary>
        /// Refers to one of the shared static tables rather than a copy. Changing an entry through
        /// it would change that table for every layer of the same image type.
        /// </summary>
        protected RGBTriple[] _valueColorMapping;

        protected string _inputFilePath;
        protected FileStream _inputFileStream;
        protected BinaryReader _inputBinaryReader;

        /// <summary>
        /// A 4-byte magic number followed by two floats, two ints and one float of 4 bytes each: 4
        /// + 5 × 4 = 24.
        /// </summary>
        protected const int fileHeaderSizeInBytes = 24;

        protected float _readStartX;
        protected float _readStartY;
        protected int _readWidth;
        protected int _readHeight;
        protected float _readScaleX;

        /// <summary>
        /// Used for RADAR layers and holds 14 entries; the satellite table below holds 20.
        /// </summary>
        protected static readonly RGBTriple[] radarColours = new RGBTriple[]
        {
            new RGBTriple(205,  89, 106 ),
            new RGBTriple(139,  60,  74 ),
            new RGBTriple(  0, 255,   0 ),
            new RGBTriple(  0, 194,   0 ),
            new RGBTriple(  0, 145,   0 ),
            new RGBTriple(  0, 255, 255 ),
            new RGBTriple(  0, 194, 230 ),
            new RGBTriple(  0, 145, 255 ),
            new RGBTriple(  0,   0, 255 ),
            new RGBTriple(  0,   0, 205 ),
            new RGBTriple(  0,   0, 189 ),
            new RGBTriple(255,   0, 255 ),
            new RGBTriple(197, 113, 156 ),
            new RGBTriple(197, 113, 156 )
        };

        protected static readonly RGBTriple[] satelliteColours = new RGBTriple[]
        {
            new RGBTriple( 24,  24,  24 ),
            new RGBTriple( 36,  36,  36 ),
            new RGBTriple( 48,  48,  48 ),
            new RGBTriple( 60,  60,  60 ),
            new RGBTriple( 72,  72,  72 ),
            new RGBTriple( 84,  84,  84 ),
            new RGBTriple( 96,  96,  96 ),
            new RGBTriple(108, 108, 108 ),
            new RGBTriple(120, 120, 120 ),
            new RGBTriple(132, 132, 132 ),
            new RGBTriple(144, 144, 144 ),
            new RGBTriple(156, 156, 156 ),
            new RGBTriple(168, 168, 168 ),
            new RGBTriple(182, 182, 182 ),
            new RGBTriple(194, 194, 194 ),
            new RGBTriple(206, 206, 206 ),
            new RGBTriple(218, 218, 218 ),
            new RGBTriple(230, 230, 230 ),
            new RGBTriple(242, 242, 242 ),
            new RGBTriple(250, 250, 250 )
        };

        protected static readonly RGBTriple colorWhite = new RGBTriple(255, 255, 255);

        /// <summary>
        /// _imageType and the colour table are set before ComputeVisibility runs, because that
        /// method reads _imageType and may open the input file. The settings subscription is added
        /// only after this first computation.
        /// </summary>
        public RadarSatelliteLayer(Map parentMap, ImageType imageType)
        {
            _imageType = imageType;
            _parentMap = parentMap;
            LayerType = LayerType.None;

            if (_imageType == RadarSatelliteLayer.ImageType.RADAR)
                _valueColorMapping = radarColours;
            else
                _valueColorMapping = satelliteColours;

            Visible = ComputeVisibility();

            Settings.GetInstance().SettingsChangeEvent += HandleSettingsChangeEvent;
        }

        private void HandleSettingsChangeEvent(Settings settings)
        {
            Visible = ComputeVisibility();
        }

        private bool ComputeVisibility()
        {
            Settings settings = Settings.GetInstance();

            bool visible = false;

            // With weather disabled both kinds of layer are hidden. Otherwise a layer is visible
            // whenever Settings holds a non-null file name for its image type.
            if (settings.WeatherEnabled == false)
                visible = false;
            else
            {
                if (_imageType == ImageType.RADAR)
                    visible = settings.CurrentRadarFile != null;
                else
                    visible = settings.CurrentSatelliteFile != null;
            }

            // Hiding the layer closes the file, which also clears _inputFilePath, so re-enabling
            // it later reopens the file from the start.
            if (visible == false)
                CloseInputFile();
            else
            {
                string inputFileName = (_imageType == ImageType.RADAR) ? settings.CurrentRadarFile : settings.CurrentSatelliteFile;
                string inputFilePath = LocalFileStore.Instance().FilePath("EasyWeather/" + inputFileName);

                // Opens only when the resolved path differs from the one now open. _inputFilePath
                // is set only after a valid header, so a file that failed to open is tried again
                // on every settings change.
                if ((_inputFilePath == null) || (_inputFilePath != inputFilePath))
                    OpenInputFile(inputFileName);
            }

            return visible;
        }

        public abstract void Draw(GeoRect clipRect);

        public virtual LayerType LayerType { get; set; }

        public virtual ShapeType ShapeType { get { return ShapeType.NONE; } }

        public virtual IRenderer Renderer { get; set; }

        public virtual bool Visible { get; set; }

        /// <summary>
        /// Each handle is closed only when non-null and is then set to null, so a second call finds
        /// nothing to close. Clearing _inputFilePath makes the next visibility check treat any file
        /// as new.
        /// </summary>
        public void CloseInputFile()
        {
            if (_inputBinaryReader != null)
            {
                _inputBinaryReader.Close();
                _inputBinaryReader = null;
            }

            if (_inputFileStream != null)
            {
                _inputFileStream.Close();
                _inputFileStream = null;
            }

            _inputFilePath = null;
        }

        public bool OpenInputFile(string file)
        {
            // The current file is closed first, so when this open fails no earlier file stays
            // open. Any exception from the FileStream constructor returns false.
            CloseInputFile();

            string filePath = LocalFileStore.Instance().FilePath("EasyWeather/" + file);

            try
            {
                _inputFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            }
            catch (System.Exception)
            {
                return false;
            }

            if (_inputFileStream != null)
            {
                _inputBinaryReader = new BinaryReader(_inputFileStream);

                if (_inputBinaryReader != null)
                {
                    // A file shorter than the 24-byte header counts as one without the magic
                    // number, so it is closed below.
                    uint magicNumber = _inputFileStream.Length >= fileHeaderSizeInBytes ? _inputBinaryReader.ReadUInt32() : 0;

                    // BinaryReader reads little-endian, so the first four bytes must hold the
                    // magic number in that byte order.
                    if (magicNumber == 0xEAC0CDE0)
                    {
                        _readStartX = _inputBinaryReader.ReadSingle();
                        _readStartY = _inputBinaryReader.ReadSingle();
                        _readWidth = _inputBinaryReader.ReadInt32();
                        _readHeight = _inputBinaryReader.ReadInt32();
                        _readScaleX = _inputBinaryReader.ReadSingle();
                        // This is the only place _inputFilePath is set, and it happens only after
                        // the full header has been read. The reader now sits at byte 24, where
                        // InitFileDependentResources and Draw can carry on reading.
                        _inputFilePath = filePath;
                        InitFileDependentResources();
                        return (true);
                    }

                    // The magic number did not match, so both handles are released and false is
                    // returned, leaving _inputFilePath null.
                    _inputBinaryReader.Close();
                    _inputBinaryReader = null;
                }

                _inputFileStream.Close();
                _inputFileStream = null;
            }
            return (false);
        }

        /// <summary>
        /// Empty hooks for subclasses. In this class InitFileDependentResources runs only after a
        /// successful open, and InitLayerRenderResources is never called.
        /// </summary>
        public virtual void InitLayerRenderResources()
        {
        }

        public virtual void InitFileDependentResources()
        {
        }
    }
}
