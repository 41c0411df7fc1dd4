/*
 * Loads the whole terrain grid from the DEM database into one row-major array of heights when the
 * layer is constructed. It first reads the grid's north-west corner, cell size and dimensions,
 * then fills the array row by row from space-separated text. AltitudeFromDEM looks up a height by
 * cell, subclasses supply Draw, and Visible follows the layer setting on each settings change.
 */
using EasyCore.Geography;
using Microsoft.Data.Sqlite;
using System;

namespace EasyCore
{
    /// <summary>
    /// The terrain grid of the DEM database, held in memory. Heights are metres above mean sea
    /// level; each platform draws the shading in its own subclass.
    /// </summary>
    public abstract class DEMLayer : ILayer
    {
        protected Map _parentMap;
        protected double _lonWest;
        protected double _latNorth;
        protected double _cellSizeDeg;
        protected int _cols;
        protected int _rows;
        /// <summary>
        /// Cell (row, col) lives at row * _cols + col, with row 0 along the northern edge; cells
        /// that no row fills stay 0.
        /// </summary>
        protected short[] _heights = new short[0];

        public DEMLayer(Map parentMap)
        {
            _parentMap = parentMap;
            LayerType = LayerType.DEM;

            using (var command = new SqliteCommand("SELECT LonWest, LatNorth, CellSizeDeg, Cols, Rows, IntervalInMetres FROM DEMInfo", parentMap.DBConnectionDEM))
            using (var reader = command.ExecuteReader())
            {
                // Without a DEMInfo row the grid stays empty with a cell size of 0, which
                // AltitudeFromDEM treats as having no terrain.
                if (reader.Read())
                {
                    _lonWest = reader.GetDouble(0);
                    _latNorth = reader.GetDouble(1);
                    _cellSizeDeg = reader.GetDouble(2);
                    _cols = reader.GetInt32(3);
                    _rows = reader.GetInt32(4);
                    DEMIntervalInMetres = reader.GetDouble(5);
                    _heights = new short[_cols * _rows];
                }
            }

            using (var command = new SqliteCommand("SELECT Row, Elevations FROM DEMRow", parentMap.DBConnectionDEM))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int row = reader.GetInt32(0);
                    string[] values = reader.GetString(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Values past _cols and rows at or past _rows are ignored, and a short row
                    // leaves its last cells at 0.
                    for (int col = 0; col < Math.Min(values.Length, _cols) && row < _rows; col++)
                    {
                        _heights[row * _cols + col] = short.Parse(values[col]);
                    }
                }
            }

            // Visible is set from the settings each time they raise a change.
            Settings.GetInstance().SettingsChangeEvent += HandleSettingsChangeEvent;
        }

        private void HandleSettingsChangeEvent(Settings settings)
        {
            Visible = settings.LayerVisible(LayerType);
        }

        /// <summary>
        /// The grid spacing in metres.
        /// </summary>
        public double DEMIntervalInMetres { get; protected set; }

        /// <summary>
        /// The height of the grid cell holding the location, or 0 outside the grid.
        /// </summary>
        public double AltitudeFromDEM(GeoPoint location)
        {
            if (_cellSizeDeg <= 0)
            {
                return 0.0;
            }
            // With _lonWest 10, _latNorth 50 and cells of 0.5, lon 11.2 gives col floor(2.4) = 2
            // and lat 49.1 gives row floor(1.8) = 1; rows count southward.
            int col = (int)Math.Floor((location.Lon - _lonWest) / _cellSizeDeg);
            int row = (int)Math.Floor((_latNorth - location.Lat) / _cellSizeDeg);
            if (col < 0 || row < 0 || col >= _cols || row >= _rows)
            {
                // Outside the grid the result is 0, the same as a sea-level cell.
                return 0.0;
            }
            return _heights[row * _cols + col];
        }

        public abstract void Draw(GeoRect clipRect);

        public LayerType LayerType { get; set; }
        public ShapeType ShapeType { get { return ShapeType.NONE; } }
        public bool Visible { get; set; }
        public IRenderer Renderer { get; set; }
    }
}
