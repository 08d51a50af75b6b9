/*
 * Renders a cell with its image aligned left or right. For ImageCaptionCell it shows the cell's
 * Caption in place of the value's text.
 */
using SourceGrid.Cells;
using SourceGrid.Cells.Views;
using System;

namespace OBDEREN.Controls.Alerts
{
	[Serializable]
	public class ImageCaptionView : SourceGrid.Cells.Views.Cell
	{
		public static readonly ImageCaptionView Default;

		public static readonly ImageCaptionView MiddleLeftAlign =
			new ImageCaptionView { ImageAlignment = DevAge.Drawing.ContentAlignment.MiddleLeft };

		public static readonly ImageCaptionView MiddleRightAlign =
			new ImageCaptionView { ImageAlignment = DevAge.Drawing.ContentAlignment.MiddleRight };

		static ImageCaptionView()
		{
			// Field initializers run before this, so Default is the same instance as
			// MiddleRightAlign.
			Default = MiddleRightAlign;
		}

		public ImageCaptionView() : base()
		{
		}

		public ImageCaptionView(ImageCaptionView pSource) : base(pSource)
		{
		}

		protected override void PrepareVisualElementText(SourceGrid.CellContext context)
		{
			base.PrepareVisualElementText(context);
			// Other cell types keep the text prepared by the base view.
			var cell = context.Cell as ImageCaptionCell;
			if (cell != null)
				ElementText.Value = cell.Caption;
		}

		/// <summary>
		/// Clone returns an ImageCaptionView, so copies keep the caption override.
		/// </summary>
		public override object Clone()
		{
			return new ImageCaptionView(this);
		}
	}
}
