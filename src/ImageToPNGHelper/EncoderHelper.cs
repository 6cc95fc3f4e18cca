/*
 * Finds and caches the system's PNG encoder and a two-entry encoder parameter set in static
 * fields, building each on first read. It can also copy a bitmap into a new bitmap of a chosen
 * pixel format by drawing the source at the origin.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageToPNGHelper
{
	public class EncoderHelper
	{
		private static ImageCodecInfo _pngcodec;
		private static EncoderParameters _interlacedEncoder;

		public static Bitmap ChangePixelFormat( Bitmap inputImage, PixelFormat newFormat )
		{
			// The copy keeps the source's width and height, and GDI+ converts the pixels into
			// newFormat while drawing. The caller owns the returned bitmap, and inputImage is left
			// unchanged.
			Bitmap _ret = new Bitmap( inputImage.Width, inputImage.Height, newFormat );
			Graphics _graphics = Graphics.FromImage( _ret );
			_graphics.DrawImage( inputImage, 0, 0 );
			_graphics.Dispose();
			return _ret;
		}

		public static ImageCodecInfo PNGCodec
		{
			get
			{
				// If no installed encoder matches PNG, the field stays null, the property returns
				// null, and the search runs again on the next read.
				if ( _pngcodec == null )
				{
					ImageCodecInfo[ ] _encoders = ImageCodecInfo.GetImageEncoders();
					for ( int i = 0; i < _encoders.Length; i++ )
					{
						ImageCodecInfo _enc = _encoders[ i ];
						if ( _enc.FormatID == ImageFormat.Png.Guid )
						{
							_pngcodec = _enc;
							break;
						}
					}
				}
				return _pngcodec;
			}
		}

		public static System.Drawing.Imaging.EncoderParameters InterlacedEncoder
		{
			get
			{
				if ( _interlacedEncoder == null )
				{
					EncoderParameter _scanMethod = new EncoderParameter( System.Drawing.Imaging.Encoder.ScanMethod, (short)System.Drawing.Imaging.EncoderValue.ScanMethodNonInterlaced );
					// Color depth is a long value, as GDI+ expects for this parameter.
					EncoderParameter _colorDepth = new EncoderParameter( System.Drawing.Imaging.Encoder.ColorDepth, 2L );
					// Index 0 holds the scan method and index 1 the color depth; the set is built
					// once and shared by every caller.
					_interlacedEncoder = new EncoderParameters( 2 );
					_interlacedEncoder.Param[ 0 ] = _scanMethod;
					_interlacedEncoder.Param[ 1 ] = _colorDepth;
				}
				return _interlacedEncoder;
			}
		}
	}
}
