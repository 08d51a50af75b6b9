/*
 * Builds a grid cell that draws an image chosen by its value beside a caption. The constructor
 * replaces the stock image model with the supplied one and picks a view by whether a caption
 * exists. Unless a custom editor is given, it reuses one editor per value type, kept in a static
 * cache that GetEditorBaseOfType also reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SourceGrid.Cells;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Models;

namespace OBDEREN.Controls.Alerts
{
	public sealed class ImageCaptionCell : Cell
	{
		private static readonly Dictionary<Type, EditorBase> DictTypeEditors = new Dictionary<Type, EditorBase>();
		public EditorBase GetEditorBaseOfType(Type t)
		{
			if (DictTypeEditors.ContainsKey(t))
				return DictTypeEditors[t];
			return null;
		}
		public ImageCaptionCell(string caption, object val, IImage bimg, EditorBase custEditor = null) : base(val)
		{
			Model.RemoveModel(Model.FindModel(typeof(SourceGrid.Cells.Models.Image)));
			Model.AddModel(bimg);
			View = string.IsNullOrEmpty(caption) ? ImageCaptionView.Default : ImageCaptionView.MiddleRightAlign;
			if (custEditor == null)
			{
				// A null val throws here when no custom editor is given.
				var t = val.GetType();
				if (DictTypeEditors.ContainsKey(t))
					Editor = DictTypeEditors[t];
				else
				{
					Editor = new EditorBase(t);
					DictTypeEditors[t] = Editor;
				}
			}
			else
				Editor = custEditor;
			// The editor may be shared through the cache or by the caller, so every cell using it
			// becomes non-editable.
			Editor.EditableMode = SourceGrid.EditableMode.None;
			Caption = caption;
		}

		public string Caption { get; set; }
	}
}
