/*
 * Turns a raster of one-byte value indices, read after the file header, into an ARGB bitmap
 * through the layer's value colour table, and draws it stretched over a geographic rectangle.
 * InitFileDependentResources decodes the pixels, flips the rows vertically and computes
 * _layerGeoRect from the read origin, size and scale. Draw then copies the whole bitmap into that
 * rectangle under the view's geo-to-device transform. A failed decode leaves _bitmapImage null,
 * and Draw then does nothing.
 */
using Canvas2DRenderer;
using EasyCore;
using EasyCore.Geography;

using Android.Graphics;

using System;
using System.Drawing;
using System.Numerics;

namespace Canvas2DRenderer
{
    public class RadarSatelliteLayerCanvas : RadarSatelliteLayer
    {
        protected ISurfaceBackedView _surfaceBackedView;
        protected RectF _layerGeoRect;

        protected Bitmap _bitmapImage;
        /// <summary>
        /// Vertical mirror reused for every decode; InitMatrix creates it once and leaves an
        /// existing one untouched.
        /// </summary>
        private Matrix _bitmapFlip;
        private Paint _paint;

        public RadarSatelliteLayerCanvas(Map parentMap, ImageType imageType, ISurfaceBackedView surfaceBackedView) : base(parentMap, imageType)
        {
            _surfaceBackedView = surfaceBackedView;
            // FilterBitmap smooths the image as it is stretched from its pixel size to the geo
            // rectangle.
            _paint = new Paint(PaintFlags.FilterBitmap);
            InitMatrix();
            InitLayerRenderResources();
        }

        private void InitMatrix()
        {
            if (_bitmapFlip == null)
            {
                _bitmapFlip = new Matrix();
                _bitmapFlip.PreScale(1, -1);  // flips the image vertically
            }
        }

        public override void InitLayerRenderResources()
        {
            base.InitLayerRenderResources();
            return;
        }

        public override void InitFileDependentResources()
        {
            base.InitFileDependentResources();
            if (_inputBinaryReader != null)
            {
                int numTotalBytesInArray = _readWidth * _readHeight; //cache number of bytes for readbytes()
                _inputBinaryReader.BaseStream.Position = fileHeaderSizeInBytes;         // data does not start until position 24
                Byte[] tmpData = _inputBinaryReader.ReadBytes(numTotalBytesInArray);
                if (tmpData != null)
                {
                    int[] argbPixels = new int[tmpData.Length];// one ARGB int per data byte
                    for (int i = 0; i < tmpData.Length; i++)
                    {
                        bool useTransparent = false;
                        int idx = tmpData[i];
                        RGBTriple triple;
                        // Value 0 and values past the end of the table become transparent; value n
                        // maps to entry n-1, e.g. byte 3 uses _valueColorMapping[2].
                        if ((idx > 0) && (idx <= _valueColorMapping.Length))
                        {
                            triple = _valueColorMapping[idx - 1];
                        }
                        else
                        {
                            triple = colorWhite;
                            useTransparent = true;
                        }

                        if (useTransparent)
                        {
                            argbPixels[i] = Android.Graphics.Color.Argb(0, 0, 0, 0).ToArgb();
                        }
                        else
                        {
                            argbPixels[i] = Android.Graphics.Color.Argb(255, (int)triple._r, (int)triple._g, (int)triple._b).ToArgb();
                        }
                    }

                    try
                    {
                        InitMatrix();
                        // If ReadBytes returned fewer than width*height bytes, the array is too
                        // short for the stated size, CreateBitmap throws, and the catch leaves
                        // _bitmapImage null.
                        Bitmap rawBitmap = Bitmap.CreateBitmap(argbPixels, _readWidth, _readHeight, Bitmap.Config.Argb8888);
                        // After the flip, the file's first row lands at the _readStartY edge of
                        // the geo rectangle, which is its larger-Y edge.
                        _bitmapImage = Bitmap.CreateBitmap(rawBitmap, 0,0, rawBitmap.Width, rawBitmap.Height, _bitmapFlip, false);
                        // CreateBitmap can return the source itself when the matrix changes
                        // nothing, so the raw bitmap is disposed only when a separate copy was
                        // made.
                        if (!_bitmapImage.Equals(rawBitmap))
                        {
                            rawBitmap.Dispose();
                        }
                    }
                    catch(Exception)
                    {
                        _bitmapImage = null;
                    }
                    
                    // Both extents use _readScaleX; e.g. start (10, 50) with 100 by 80 pixels at
                    // 0.01 gives left 10, top 49.2, right 11, bottom 50.
                    _layerGeoRect = new RectF(_readStartX, _readStartY - (_readHeight * _readScaleX), _readStartX + (_readWidth * _readScaleX), _readStartY);
                }
            }
       }

        public override void Draw(GeoRect clipRect)
        {
            if(_bitmapImage != null)
            {
                _surfaceBackedView.ApplyGeoToDeviceTransform();
                // The source is the full bitmap and the destination is in geo units, which the
                // transform applied just before maps to device pixels.
                _surfaceBackedView.BackingSurfaceGC.DrawBitmap(_bitmapImage, new Android.Graphics.Rect(0,0, _bitmapImage.Width, _bitmapImage.Height), _layerGeoRect, _paint);
                _surfaceBackedView.ResetState();
            }
        }
    }
}
