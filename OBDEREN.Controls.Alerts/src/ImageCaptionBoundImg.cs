/*
 * Maps a grid cell's value to an image. Values and images are paired by index into a lookup, and a
 * null value or one not in the lookup gets the default image.
 */
using System.Collections.Generic;
using System.Drawing;
using SourceGrid.Cells.Models;
using Image = System.Drawing.Image;

namespace OBDEREN.Controls.Alerts
{
	public class ImageCaptionBoundImg : IImage
	{
		private Dictionary<object, Image> _dictValIm;
		private Image _defaultImage;

		public ImageCaptionBoundImg(object[] values, Image[] images, int defaultImageIndex)
		{
			SetValueImageDict(values, images, defaultImageIndex);
		}

		public void SetValueImageDict(object[] values, Image[] images, int defaultImageIndex)
		{
			// With either array null, the lookup is empty, so every cell shows a blank 1x1 bitmap.
			if (values == null || images == null)
			{
				_dictValIm = new Dictionary<object, Image>();
				_defaultImage = new Bitmap(1, 1);
				return;
			}

			_defaultImage = images[defaultImageIndex];

			int len = values.Length;
			_dictValIm = new Dictionary<object, Image>(len);
			// Pairs values[i] with images[i]; a repeated value keeps the image of its last
			// occurrence.
			for (int i = 0; i < len; i++)
				_dictValIm[values[i]] = images[i];
		}

		public Image GetImage(SourceGrid.CellContext cellContext)
		{
			var val = cellContext.Value;
			if (val == null || !_dictValIm.ContainsKey(val))
				return _defaultImage;
			return _dictValIm[val];
		}
	}
}
