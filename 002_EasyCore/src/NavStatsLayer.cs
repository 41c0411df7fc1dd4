/*
 * Holds the shared settings for layers that draw a compass rose with labels, range-ring text and
 * RMI needles, while concrete subclasses supply Draw. Most compass-rose, range-ring and RMI-needle
 * settings are backed by protected fields. Their setters raise one of several protected changed
 * flags, so a subclass can rebuild only the cached drawing resources whose inputs have moved.
 * Every flag starts true, and this class only ever sets flags and never clears them. The cell,
 * text and remaining RMI colour settings are plain auto-properties that raise no flag at all.
 */
using EasyCore.Geography;
using System;

namespace EasyCore
{
    ///////////////////////////////////////////////////////////////////////////////

    public abstract class NavStatsLayer : ILayer
    {
        /// <summary>
        /// Twelve labels, one every 30 degrees from 0 to 330, each carrying its bearing divided by
        /// ten as two digits: 270.0 pairs with "27" and 0.0 with "00". The array is static, so
        /// every instance of every subclass shares the same label set.
        /// </summary>
        protected static CompassRoseLabel[] _compassRoseLabels = 
        new CompassRoseLabel[12] 
        { 
            new CompassRoseLabel("00",  0.0),
            new CompassRoseLabel("03", 30.0),
            new CompassRoseLabel("06", 60.0),
            new CompassRoseLabel("09", 90.0),
            new CompassRoseLabel("12", 120.0),
            new CompassRoseLabel("15", 150.0),
            new CompassRoseLabel("18", 180.0),
            new CompassRoseLabel("21", 210.0),
            new CompassRoseLabel("24", 240.0),
            new CompassRoseLabel("27", 270.0),
            new CompassRoseLabel("30", 300.0),
            new CompassRoseLabel("33", 330.0) 
        };

        /// <summary>
        /// Pairs a label's text with the bearing in degrees at which that label is centred. Because
        /// it is a struct, reading an element out of the array gives a copy, and only writing
        /// through the array index changes the stored label.
        /// </summary>
        protected struct CompassRoseLabel
        {
            public string _labelText;
            public double _labelCentreBearingInDegrees;

            public CompassRoseLabel(string labelText, double labelCentreBearingInDegrees)
            {
                _labelText = labelText;
                _labelCentreBearingInDegrees = labelCentreBearingInDegrees;
            }
        };

        /// <summary>
        /// Only LayerType is set here. The other auto-properties keep their default values (false,
        /// null or zero) until a caller assigns them, so the layer starts with Visible false and
        /// with no Renderer or Projection.
        /// </summary>
        public NavStatsLayer()
        {
            LayerType = LayerType.None;
        }

        public abstract void Draw(GeoRect clipRect);

        /// <summary>
        /// Typed as the concrete equirectangular projection rather than an interface, and unlike
        /// its neighbours it is not virtual. It stays null until assigned.
        /// </summary>
        public Geography.EquiRectangularProjection Projection
        {
            get; set;
        }

        public virtual LayerType LayerType
        {
            get; set;
        }

        /// <summary>
        /// Reports NONE unless a subclass overrides it. There is no setter, so callers cannot
        /// change it.
        /// </summary>
        public virtual ShapeType ShapeType
        {
            get { return ShapeType.NONE; }
        }

        public virtual bool Visible
        {
            get; set;
        }

        public virtual IRenderer Renderer
        {
            get; set;
        }

        public virtual float CellHeight
        {
            get; set;
        }

        public virtual float CellBorderWidth
        {
            get; set;
        }

        public virtual ColorARGB CellBorderColor
        {
            get; set;
        }

        public virtual ColorARGB CellBackgroundColor
        {
            get; set;
        }

        public virtual float TextSizeLabel
        {
            get; set;
        }

        public virtual ColorARGB TextColorLabel
        {
            get; set;
        }

        public virtual float TextSizeValue
        {
            get; set;
        }

        public virtual ColorARGB TextColorValue
        {
            get; set;
        }

        /// <summary>
        /// Defaults to opaque black: the ColorARGB constructor takes A, R, G, B in that order, so
        /// (255, 0, 0, 0) gives alpha 255 with every colour channel zero.
        /// </summary>
        protected ColorARGB _compassRoseColour = new ColorARGB(255, 0, 0, 0);

        public virtual ColorARGB CompassRoseColour
        {
            get
            {
                return _compassRoseColour;
            }
            set
            {
                // ColorARGB is a struct without its own Equals, so this is value-type equality
                // over the four channels. Assigning an identical colour therefore leaves the flag
                // untouched and triggers no rebuild.
                if (_compassRoseColour.Equals(value) == false)
                {
                    _compassRoseColour = value;
                    _compassRoseAttributesChanged = true;
                }
            }
        }

        protected double _compassRoseRadius = 1.0;

        public virtual double CompassRoseRadius
        {
            get
            {
                return _compassRoseRadius;
            }
            set
            {
                // The radius feeds three cached outputs, so a real change marks the compass rose,
                // the RMI needles and the range-ring text as stale. The other compass-rose setters
                // mark only the rose itself.
                if (_compassRoseRadius != value)
                {
                    _compassRoseRadius = value;
                    _compassRoseAttributesChanged = true;
                    _RMINeedlesAttributesChanged = true;
                    _rangeRingTextChanged = true;
                }
            }
        }

        protected double _compassRoseTickIntervalInDegrees = 1.0;

        public virtual double CompassRoseTickIntervalInDegrees
        {
            get
            {
                return _compassRoseTickIntervalInDegrees;
            }
            set
            {
                if (_compassRoseTickIntervalInDegrees != value)
                {
                    _compassRoseTickIntervalInDegrees = value;
                    _compassRoseAttributesChanged = true;
                }
            }
        }

        /// <summary>
        /// Unsigned, so a negative count cannot be stored. The default of 1 is the same as the
        /// default tick interval of 1.0.
        /// </summary>
        protected uint _compassRoseMajorTickIntervalInTicks = 1;

        public virtual uint CompassRoseMajorTickIntervalInTicks
        {
            get
            {
                return _compassRoseMajorTickIntervalInTicks;
            }
            set
            {
                if (_compassRoseMajorTickIntervalInTicks != value)
                {
                    _compassRoseMajorTickIntervalInTicks = value;
                    _compassRoseAttributesChanged = true;
                }
            }
        }

        protected double _compassRoseMinorTickLength = 1.0;

        public virtual double CompassRoseMinorTickLength
        {
            get
            {
                return _compassRoseMinorTickLength;
            }
            set
            {
                if (_compassRoseMinorTickLength != value)
                {
                    _compassRoseMinorTickLength = value;
                    _compassRoseAttributesChanged = true;
                }
            }
        }

        protected double _compassRoseMajorTickLength = 1.0;

        public virtual double CompassRoseMajorTickLength
        {
            get
            {
                return _compassRoseMajorTickLength;
            }
            set
            {
                if (_compassRoseMajorTickLength != value)
                {
                    _compassRoseMajorTickLength = value;
                    _compassRoseAttributesChanged = true;
                }
            }
        }

        protected double _compassRoseStrokeWidth = 1.0;

        public virtual double CompassRoseStrokeWidth
        {
            get
            {
                return _compassRoseStrokeWidth;
            }
            set
            {
                if (_compassRoseStrokeWidth != value)
                {
                    _compassRoseStrokeWidth = value;
                    _compassRoseAttributesChanged = true;
                }
            }
        }

        /// <summary>
        /// Unlike its neighbours this field has no initialiser, so it starts at 0.0 rather than
        /// 1.0.
        /// </summary>
        protected double _compassRoseLabelEdgeOffset;

        public virtual double CompassRoseLabelEdgeOffset
        {
            get
            {
                return _compassRoseLabelEdgeOffset;
            }
            set
            {
                if (_compassRoseLabelEdgeOffset != value)
                {
                    _compassRoseLabelEdgeOffset = value;
                    _compassRoseAttributesChanged = true;
                }
            }
        }

        /// <summary>
        /// No property wraps this field, so writing it directly raises no changed flag and a
        /// subclass must handle any rebuild itself.
        /// </summary>
        protected double _compassRoseLabelCentreRadius = 1.0;

        protected ColorARGB _compassRoseLabelColour = new ColorARGB(255, 0, 0, 0);

        public virtual ColorARGB CompassRoseLabelColour
        {
            get
            {
                return _compassRoseLabelColour;
            }
            set
            {
                if (_compassRoseLabelColour.Equals(value) == false)
                {
                    _compassRoseLabelColour = value;
                    _compassRoseAttributesChanged = true;
                }
            }
        }

        protected string _compassRoseLabelFontName = "";

        public virtual string CompassRoseLabelFontName
        {
            get
            {
                return _compassRoseLabelFontName;
            }
            set
            {
                // The string != operator compares by value, so assigning equal text, even from a
                // different string instance, does not mark the rose changed.
                if (_compassRoseLabelFontName != value)
                {
                    _compassRoseLabelFontName = value;
                    _compassRoseAttributesChanged = true;
                }
            }
        }

        protected double _compassRoseLabelTextSize = 1.0;

        public virtual double CompassRoseLabelTextSize
        {
            get
            {
                return _compassRoseLabelTextSize;
            }
            set
            {
                if (_compassRoseLabelTextSize != value)
                {
                    _compassRoseLabelTextSize = value;
                    _compassRoseAttributesChanged = true;
                }
            }
        }

        protected string _rangeRingTextInner = "";

        public virtual string RangeRingTextInner
        {
            get
            {
                return _rangeRingTextInner;
            }
            set
            {
                // Range-ring texts, font name, text size and border size all share
                // _rangeRingTextChanged. Any of them changing marks the whole range-ring label set
                // as stale, along with a change to CompassRoseRadius.
                if (_rangeRingTextInner != value)
                {
                    _rangeRingTextInner = value;
                    _rangeRingTextChanged = true;
                }
            }
        }

        protected string _rangeRingTextOuter = "";

        public virtual string RangeRingTextOuter
        {
            get
            {
                return _rangeRingTextOuter;
            }
            set
            {
                if (_rangeRingTextOuter != value)
                {
                    _rangeRingTextOuter = value;
                    _rangeRingTextChanged = true;
                }
            }
        }

        protected string _rangeRingLabelFontName = "";

        public virtual string RangeRingLabelFontName
        {
            get
            {
                return _rangeRingLabelFontName;
            }
            set
            {
                if (_rangeRingLabelFontName != value)
                {
                    _rangeRingLabelFontName = value;
                    _rangeRingTextChanged = true;
                }
            }
        }

        protected double _rangeRingLabelTextSize = 1.0;

        public virtual double RangeRingLabelTextSize
        {
            get
            {
                return _rangeRingLabelTextSize;
            }
            set
            {
                if (_rangeRingLabelTextSize != value)
                {
                    _rangeRingLabelTextSize = value;
                    _rangeRingTextChanged = true;
                }
            }
        }

        protected double _rangeRingLabelBorderSize = 1.0;

        public virtual double RangeRingLabelBorderSize
        {
            get
            {
                return _rangeRingLabelBorderSize;
            }
            set
            {
                if (_rangeRingLabelBorderSize != value)
                {
                    _rangeRingLabelBorderSize = value;
                    _rangeRingTextChanged = true;
                }
            }
        }

        /// <summary>
        /// Both start true so that whatever checks them first treats the rose and the range-ring
        /// text as not yet built. The RMI flags further down follow the same pattern.
        /// </summary>
        protected bool _compassRoseAttributesChanged = true;
        protected bool _rangeRingTextChanged = true;

        protected double _RMINeedleRadiusPercentage = 100;

        public virtual double RMINeedleRadiusPercentage
        {
            get
            {
                return _RMINeedleRadiusPercentage;
            }
            set
            {
                // Unlike the compass-rose and range-ring setters, the RMI geometry setters assign
                // and raise their flag without comparing against the old value. Even re-assigning
                // the current value therefore marks the needles as changed.
                _RMINeedleRadiusPercentage = value;
                _RMINeedlesAttributesChanged = true;
            }
        }

        protected double _RMINeedleTrackUpHeadPointerRadiusPercentage = 50;

        public virtual double RMINeedleTrackUpHeadPointerRadiusPercentage
        {
            get
            {
                return _RMINeedleTrackUpHeadPointerRadiusPercentage;
            }
            set
            {
                _RMINeedleTrackUpHeadPointerRadiusPercentage = value;
                _RMINeedlesAttributesChanged = true;
            }
        }

        /// <summary>
        /// The defaults carry signs: head pointer 50, while tail pointer and label are both -50.
        /// Negative values are therefore expected inputs here, and the tail and label start with
        /// the opposite sign to the head.
        /// </summary>
        protected double _RMINeedleTrackUpTailPointerRadiusPercentage = -50;

        public virtual double RMINeedleTrackUpTailPointerRadiusPercentage
        {
            get
            {
                return _RMINeedleTrackUpTailPointerRadiusPercentage;
            }
            set
            {
                _RMINeedleTrackUpTailPointerRadiusPercentage = value;
                _RMINeedlesAttributesChanged = true;
            }
        }

        protected double _RMINeedleLabelRadiusPercentage = -50;

        public virtual double RMINeedleLabelRadiusPercentage
        {
            get
            {
                return _RMINeedleLabelRadiusPercentage;
            }
            set
            {
                _RMINeedleLabelRadiusPercentage = value;
                _RMINeedlesAttributesChanged = true;
            }
        }

        /// <summary>
        /// Pointer half-width and height raise their own flag, _RMINeedlePointerAttributesChanged,
        /// rather than _RMINeedlesAttributesChanged. A subclass can therefore tell a pointer-shape
        /// change apart from a change to the radius percentages.
        /// </summary>
        protected double _RMINeedlePointerHalfWidth = 1.0;

        public virtual double RMINeedlePointerHalfWidth
        {
            get
            {
                return _RMINeedlePointerHalfWidth;
            }
            set
            {
                _RMINeedlePointerHalfWidth = value;
                _RMINeedlePointerAttributesChanged = true;
            }
        }

        protected double _RMINeedlePointerHeight = 1.0;

        public virtual double RMINeedlePointerHeight
        {
            get
            {
                return _RMINeedlePointerHeight;
            }
            set
            {
                _RMINeedlePointerHeight = value;
                _RMINeedlePointerAttributesChanged = true;
            }
        }

        /// <summary>
        /// Stroke colour, fill colour, label background colour and label margin are plain
        /// auto-properties. Changing them raises no flag, so any cache built from them is not
        /// marked stale by this class.
        /// </summary>
        public virtual ColorARGB RMINeedleStrokeColour
        {
            get; set;
        }

        public virtual ColorARGB RMINeedleFillColour
        {
            get; set;
        }

        protected string _rmiNeedleLabelFontName = "";

        public virtual string RMINeedleLabelFontName
        {
            get
            {
                return _rmiNeedleLabelFontName;
            }
            set
            {
                // Font name and text size share _rmiNeedleFontChanged. Both setters compare first,
                // so an unchanged value raises nothing.
                if (_rmiNeedleLabelFontName != value)
                {
                    _rmiNeedleLabelFontName = value;
                    _rmiNeedleFontChanged = true;
                }
            }
        }

        protected double _rmiNeedleLabelTextSize = 1.0;

        public virtual double RMINeedleLabelTextSize
        {
            get
            {
                return _rmiNeedleLabelTextSize;
            }
            set
            {
                if (_rmiNeedleLabelTextSize != value)
                {
                    _rmiNeedleLabelTextSize = value;
                    _rmiNeedleFontChanged = true;
                }
            }
        }

        protected ColorARGB _rmiNeedleLabelColour = new ColorARGB(255, 0, 0, 0);

        /// <summary>
        /// Sets the colour and its own flag unconditionally. Keeping it separate from
        /// _rmiNeedleFontChanged lets a colour-only change be told apart from a font change.
        /// </summary>
        public virtual ColorARGB RMINeedleLabelTextColour
        {
            get
            {
                return _rmiNeedleLabelColour;
            }
            set
            {
                _rmiNeedleLabelColour = value;
                _rmiNeedleLabelColourChanged = true;
            }

        }

        public virtual ColorARGB RMINeedleLabelBackgroundColour
        {
            get; set;
        }

        public virtual double RMINeedleLabelMargin
        {
            get; set;
        }

        /// <summary>
        /// Does nothing in this class; any work comes from a subclass override.
        /// </summary>
        public virtual void InitMapDimensionDependentAttributes()
        {
        }

        /// <summary>
        /// All four RMI flags start true, so the first check of each reports a change before any
        /// setter has run.
        /// </summary>
        protected bool _RMINeedlesAttributesChanged = true;
        protected bool _RMINeedlePointerAttributesChanged = true;
        protected bool _rmiNeedleFontChanged = true;
        protected bool _rmiNeedleLabelColourChanged = true;
    }

    ///////////////////////////////////////////////////////////////////////////////
}
