using System;
using System.ComponentModel;
using OBDEREN.Controls.Import;
using System.Windows.Forms;
using System.Linq;

namespace OBDEREN.Controls
{
  /// <summary>
  /// Adds standard editing functions Undo, Cut, Copy, Paste, Delete, aand Select All to the
  /// context menu.
  /// </summary>
  public class StandardTextBoxContextMenu : ContextMenu
  {
    // The standard menu items.
    private MenuItem _miUndo;
    private MenuItem _miCut;
    private MenuItem _miCopy;
    private MenuItem _miPaste;
    private MenuItem _miDelete;
    private MenuItem _miSelectAll;
    private MenuItem _miSeparator;

    /// <summary>Creates the context menu iwth standard behavior.</summary>
    public StandardTextBoxContextMenu()
      : this(new MenuItem[0])
    {
    }

    /// <summary>
    /// Creates the context menu with standard behaviors, then adds
    /// the additional menu items to the end of the menu.
    /// </summary>
    public StandardTextBoxContextMenu(MenuItem[] additionalMenuItems) 
    {
      // The extra items come first, and InitializeComponent appends the standard items after them.
      MenuItems.AddRange(additionalMenuItems);

      if ((additionalMenuItems != null) && (additionalMenuItems.Length > 0))
      {
        var lastMenuItem = additionalMenuItems.Last();
        // A separator is added only if the last extra item is not already one and has text.
        if (lastMenuItem.Text != "-" && !string.IsNullOrEmpty(lastMenuItem.Text))
          MenuItems.Add(new MenuItem("-"));
      }

      // Must run after the extra items are added, or the standard items would come first.
      InitializeComponent();
    }

    #region Component Designer generated code

    /// <summary>
    ///  Required method for Designer support - do not modify
    ///  the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      _miUndo = new MenuItem();
      _miSeparator = new MenuItem();
      _miCut = new MenuItem();
      _miCopy = new MenuItem();
      _miPaste = new MenuItem();
      _miDelete = new MenuItem();
      _miSelectAll = new MenuItem();

      // Initialize the Undo menu.
      _miUndo.Text = "&Undo";
      _miUndo.Click += miUndo_Click;

      // Initialize the line separator.
      _miSeparator.Text = "-";

      // Initialize the Cut menu.
      _miCut.Text = "Cu&t";
      _miCut.Click += miCut_Click;

      // Initialize the Copy menu.
      _miCopy.Text = "&Copy";
      _miCopy.Click += miCopy_Click;

      // Initialize the paste menu.
      _miPaste.Text = "&Paste";
      _miPaste.Click += miPaste_Click;

      // Initialize the Delete menu.
      _miDelete.Text = "&Delete";
      _miDelete.Click += miDelete_Click;

      // Initialize the Select All menu.
      _miSelectAll.Text = "Select &All";
      _miSelectAll.Click += miSelectAll_Click;

      // Add the menus to the menu programmatically.
      MenuItems.AddRange(new[]{_miUndo, _miSeparator, _miCut, _miCopy, _miPaste, _miDelete, _miSelectAll});

      // Handle the Popup event (this is the final configuration step).
      Popup += StandardTextBoxContextMenu_Popup;
    }

    #endregion Component Designer generated code

    /// <summary>If possible, undoes the last operation.</summary>
    private void miUndo_Click(object sender, EventArgs e)
    {
      // SourceControl is the control the menu opened on. Controls other than text boxes are
      // ignored.
      if (!(SourceControl is TextBoxBase)) return;

      var textBox = (TextBoxBase) SourceControl;
      if (textBox.CanUndo) textBox.Undo();
    }

    /// <summary>If possible, copies the selection to the clipboard and erases it.</summary>
    private void miCut_Click(object sender, EventArgs e)
    {
      if (!(SourceControl is TextBoxBase)) return;

      var textBox = (TextBoxBase) SourceControl;
      if (textBox.SelectionLength > 0) textBox.Cut();
    }

    /// <summary>If possible, copies the selection to the clipboard.</summary>
    private void miCopy_Click(object sender, EventArgs e)
    {
      if (!(SourceControl is TextBoxBase)) return;

      var textBox = (TextBoxBase) SourceControl;
      if (textBox.SelectionLength > 0) textBox.Copy();
    }

    /// <summary>If possible, pastes the contents of the clipboard.</summary>
    private void miPaste_Click(object sender, EventArgs e)
    {
      if (!(SourceControl is TextBoxBase)) return;

      var textBox = (TextBoxBase) SourceControl;
      // Paste is not checked here. Popup disables this item when the clipboard holds no text.
      textBox.Paste();
    }

    /// <summary>If possible, erases the selection without copying it.</summary>
    /// <remarks>
    /// This is PROBABLY the tricky part of this entire solution, because
    /// you cannot delete text without copying it to the clipboard.
    /// This solution uses an API method.
    /// </remarks>
    private void miDelete_Click(object sender, EventArgs e)
    {
      if (!(SourceControl is TextBoxBase)) return;

      var textBox = (TextBoxBase) SourceControl;
      // WmClear removes the selection in place, leaving the clipboard as it was.
      if (textBox.SelectionLength > 0)
        WindowsImportExtension.SendMessage(textBox.Handle, WindowsImportExtension.User32Messages.WmClear, 0, IntPtr.Zero);
    }

    /// <summary>Selects the entire contents of the control.</summary>
    private void miSelectAll_Click(object sender, EventArgs e)
    {
      if (!(SourceControl is TextBoxBase)) return;

      ((TextBoxBase) SourceControl).SelectAll();
    }

    /// <summary>
    /// Determines whether the menu items are enabled based on the
    /// properties of the underlying control.
    /// </summary>
    private void StandardTextBoxContextMenu_Popup(object sender, EventArgs e)
    {
      // On a control other than a text box, the items keep their previous enabled states.
      if (!(SourceControl is TextBoxBase)) return;

      var textBox = (TextBoxBase) SourceControl;

      // Selection-specific enabling.
      var somethingSelected = textBox.SelectionLength > 0;
      var somethingToPaste = Clipboard.GetDataObject();
      // Only text counts as pasteable. Any other clipboard format leaves Paste disabled.
      bool pastePossible = (somethingToPaste != null) && somethingToPaste.GetDataPresent(DataFormats.Text);

      // Select All is never disabled here.
      _miUndo.Enabled = textBox.CanUndo;
      _miCut.Enabled = somethingSelected;
      _miCopy.Enabled = somethingSelected;
      _miPaste.Enabled = pastePossible;
      _miDelete.Enabled = somethingSelected;
    }
  }
}
