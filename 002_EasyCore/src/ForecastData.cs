using System;
using System.IO;

namespace EasyCore {
    /// <summary>
    /// Holds one forecast file open and keeps a single flight level's grid in memory, so a request
    /// for another level rereads that level from the file.
    /// </summary>
    public class ForecastData {
        public ForecastData() {
        }
        ~ForecastData() {
            Close();
        }
        public bool Load(string file) {
            // The file and level held from an earlier load are let go first.
            Close();
            // The header layout is a 4-byte cookie, four doubles and two ints, which totals the 44
            // bytes in _headerSize.
            _file = LocalFileStore.Instance().GetBinaryReader("EasyWeather/" + file);
            uint magicCookie = 0;

            try {
                magicCookie = _file.ReadUInt32();

                XStart = _file.ReadDouble();
                YStart = _file.ReadDouble();
                Dx = _file.ReadDouble();
                Dy = _file.ReadDouble();
                Nx = _file.ReadInt32();
                Ny = _file.ReadInt32();
                // Each level is a full grid of 8-byte points, so a 100 x 50 grid takes 40000 bytes
                // per level.
                _levelDataSize = _pointDataSize * Nx * Ny;
            } catch (Exception) {
                XStart = YStart = Dx = Dy = 0;
                Nx = Ny = 0;
                return false;
            }

            //magic cookie should be 0xF0C2F0CA
            return (magicCookie == 0xF0C2F0CA);
        }

        public bool ValidData() {
            // A zero spacing or count means the header failed to load, and such a grid cannot be
            // indexed.
            return !((Dx == 0) || (Dy == 0) || (Nx == 0) || (Ny == 0));
        }

        public void Close() {
            if (_file != null) {
                _file.Dispose();
                _file = null;
            }

            _currentLevelData = null;
            // Resetting to -1 makes the next point request reload its level.
            _currentLevel = -1;
        }

        /// <summary>
        /// X coordinate of the lower left corner of the meshed data
        /// </summary>
        public double XStart { get; set; }

        /// <summary>
        /// Y coordinate of the lower left corner of the meshed data
        /// </summary>
        public double YStart { get; set; }

        /// <summary>
        /// X grid size in meters
        /// </summary>
        public double Dx { get; set; }

        /// <summary>
        /// Y grid size in meters
        /// </summary>
        public double Dy { get; set; }

        /// <summary>
        /// Number of columns
        /// </summary>
        public int Nx { get; set; }

        /// <summary>
        /// Number of rows
        /// </summary>
        public int Ny { get; set; }

        private int _currentLevel = -1;
        private byte[] _currentLevelData;
        private int _levelDataSize;
        private System.IO.BinaryReader _file;

        /// <summary>
        /// Attempt to get the forecast point at the specified index
        /// </summary>
        /// <param name="ix">Grid X index</param>
        /// <param name="iy">Grid Y index</param>
        /// <param name="level">Flight level</param>
        /// <returns>null or requested point</returns>
        public ForecastPoint GetForecastPoint(int ix, int iy, int level) {
            if ((ix < 0) || (iy < 0) || (ix >= Nx) || (iy >= Ny)) {
                return null;
            }

            // An unsupported level is rejected here because LoadLevelData would otherwise seek
            // using an index of -1.
            if (Array.FindIndex(_supportedLevels, (val) => (val == level)) < 0) {
                return null;
            }

            if (_currentLevel != level) {
                LoadLevelData(level);
            }


            //calculate the index
            int index = iy * Nx * _pointDataSize + (ix * _pointDataSize);

            var point = new ForecastPoint();
            point.WindSpeed = _currentLevelData[index] * 1;			//wind speed
            // Direction is stored in 2-degree steps, so one byte covers the full circle.
            point.WindDirection = _currentLevelData[index + 1] * 2; //wind direction
            // Temperature and dew point are signed bytes and can go below zero.
            point.Temperature = (sbyte)_currentLevelData[index + 2];			//temperature
            point.CloudCover = Math.Min((int)_currentLevelData[index + 3], 100);			//cloud cover
            point.RelativeHumidity = _currentLevelData[index + 4];			//RH from 0-100
            point.DewPoint = (sbyte)_currentLevelData[index + 5];			//dew point

            return point;
        }

        private void LoadLevelData(int level) {
            //get level index
            int index = Array.FindIndex(_supportedLevels, (val) => (val == level));

            // Levels are stored in the order of _supportedLevels, so level 90 starts at 44 + 2 *
            // _levelDataSize.
            int filePosition = _headerSize + (index * _levelDataSize);
            _file.BaseStream.Seek(filePosition, System.IO.SeekOrigin.Begin);
            _currentLevelData = _file.ReadBytes(_levelDataSize);
            _currentLevel = level;
        }

        /// <summary>
        /// Supported levels in 100s of feet
        /// </summary>
        private static int[] _supportedLevels = new int[] { 30, 60, 90, 120, 150 };

        /// <summary>
        /// Fixed File header size
        /// </summary>
        private static int _headerSize = 44;
        private static int _pointDataSize = 8;
    }

}
