/*
 * Helpers that fill and update WinForms grids and checked list boxes from device values, plus a
 * switch for double buffering. PopulateNameValue lays out the grid columns and one read-only name
 * row per enum member; GridAddOrReplace then adds or updates a row keyed by the first cell.
 * PopulateClb fills a checked list with wrapped enum flags, GetSelectValue ORs the checked ones
 * into a byte, and the Update overloads set the checks back from a byte.
 */
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace OBDEREN.Controls
{
  public static class FormControlUtils
  {
    /// <summary>
    /// Skipped in remote desktop sessions; otherwise sets the protected DoubleBuffered property
    /// through reflection, and the null-conditional call does nothing if the lookup finds no
    /// property.
    /// </summary>
    public static void SetDoubleBuffered(Control c)
    {
      // remote access to the computer
      if (System.Windows.Forms.SystemInformation.TerminalServerSession)
        return;

      PropertyInfo aProp2 = 
          typeof(Control).GetProperty
          ( "DoubleBuffered", 
             BindingFlags.NonPublic | 
             BindingFlags.Instance | BindingFlags.IgnoreCase);

      aProp2?.SetValue(c, true, null);
    }


    /// <summary>
    /// Use with dataGridView
    /// </summary>
    /// <param name="dgv"></param>
    /// <param name="newval"></param>
    /// <param name="valFormat"></param>
    /// <param name="showAddr"></param>
    public static void GridAddOrReplace(this DataGridView dgv, BaseObsVal newval, string valFormat = "", bool showAddr = true)
    {
      // Rows are matched on cell 0 equal to OName; rows with an empty first cell never match.
      var rowIndex = -1;
      var hasValFormat = valFormat != "";

      foreach (DataGridViewRow row in dgv.Rows)
      {
        if (row.Cells.Count > 0)
        {//so that empty cells get overwritten later on
          if (row.Cells[0].Value != null && row.Cells[0].Value.Equals(newval.OName))
          {
            rowIndex = row.Index;
            break;
          }
        }
      }

      if (rowIndex == -1)
      {
        // With showAddr the row is name, OName again as address (shown in hex by format X), value;
        // without it, name and value, so the value column is 2 or 1.
        var val = new object[]{ newval.OName, newval.OName, newval.OVal};
        var colVal = 2;


        if (showAddr == false)
        {
          val = new object[] { newval.OName, newval.OVal };
          colVal = 1;
        }

        var ri = dgv.Rows.Add(val);
        if (hasValFormat)
          dgv.Rows[ri].Cells[colVal].Style.Format = valFormat;

        if (showAddr)
          dgv.Rows[ri].Cells[1].Style.Format = "X";
      }
      else
      {
        // Existing rows only get the value cell replaced; formats set when the row was added stay.
        dgv[showAddr ? 2 : 1, rowIndex].Value = newval.OVal;
      }
    }

    /// <param name="dgv"></param>
    /// <param name="name"></param>
    public static void PopulateNameValue<T>(
        this DataGridView dgv, 
        string valFormat = "", 
        string deviceName="",
        string name="",
        string addr="",
        string value="",
        int [] addrBounds = null, 
        bool showAddr = true, 
        bool byteAddr = true)
    {
      // Column count follows showAddr: 3 with the address column, 2 without; the value column is
      // the last one either way.
      var cols = showAddr ? 3 : 2;

      if (dgv.ColumnCount != cols)
        dgv.ColumnCount = cols;

      if (deviceName != "")
        dgv.Name = deviceName;

      if (name != "")
        dgv.Columns[0].Name = name;

      if (showAddr && addr != "")
        dgv.Columns[1].Name = addr;

      if (value != "")
        dgv.Columns[cols-1].Name = value;

      var hasValFormat = valFormat != "";

      // A bound of 0 leaves that side open: bounds {0, 10} keep members up to 10, {5, 0} those
      // from 5 up, and no array keeps all.
      var high = 0;
      var low = 0;
      if (addrBounds != null && addrBounds.Length == 2)
      {
        low = addrBounds[0];
        high = addrBounds[1];
      }

      var enumType = typeof(T);
      // T must be an enum, since GetUnderlyingType throws for other types. Members whose
      // underlying type is neither byte nor int are treated as 0.
      var enumBaseType = Enum.GetUnderlyingType(enumType);

      foreach (var val in Enum.GetValues(enumType)) //idx.. MODBUS REGISTERS, not running variables!
      {
        var val1 = 0;
        
        if (enumBaseType == typeof(byte))
          val1 = (byte)val;
        else if (enumBaseType == typeof(int))
          val1 = (int)val;

        // The address shown in byte mode is the low byte: a member value of 300 shows as 2C (44).
        var byteVal = (byte) val1;

        if (((high == 0) | (val1 <= high)) && ((low == 0) | (val1 >= low)))
        {
          // The value cell starts empty and the name cell is made read-only below, so only values
          // are edited.
          var row = showAddr ? new object[]{ val, byteAddr ? (object)byteVal : val, ""} : new object[]{ val,""};
          var newRow = dgv.Rows.Add(row);

          if (showAddr) dgv.Rows[newRow].Cells[1].Style.Format = "X";
          if (hasValFormat) dgv.Rows[newRow].Cells[cols - 1].Style.Format = valFormat;

          dgv.Rows[newRow].Cells[0].ReadOnly = true;
        }
      }
    }
 

    /// <summary>
    /// Populates the clbdm_sB 32bit from devices to GUI as checkboxes
    /// </summary>
    /// <param name="clb"></param>
    /// <param name="enumType"></param>
    public static void PopulateClb(this CheckedListBox clb, Type enumType, string [] enumValueDescription)
    {
      // Each enum member's byte value goes through Log2 to pick its description from
      // enumValueDescription; with no array or an index past its end the text is empty.
      var T4AV = Enum.GetValues(enumType);

      foreach (var item in T4AV)
      {
        var powOf2 = ((byte)item).Log2();
        var oc = new ObjectContainerStr<Object>(
          enumValueDescription != null && powOf2 < enumValueDescription.Length
            ? enumValueDescription[powOf2]
            : String.Empty, item);

        clb.Items.Add(oc);
      }
      clb.CheckOnClick = true;
    }

    public static Byte GetSelectValue(this CheckedListBox clb)
    {
      // ORs the byte conversions of the checked items: items of 1 and 4 checked give 5.
      var val = clb.CheckedItems
        .Cast<ObjectContainerStr<Object>>().Aggregate<ObjectContainerStr<Object>, byte>(0, (current, item) => (byte) (current | (byte)item));

      return val;
    }

    /// <summary>
    /// Checks each wrapped item whose bits overlap val: with val 5 an item of 4 is checked and one
    /// of 2 cleared. Items of other types are skipped.
    /// </summary>
    public static void Update(this CheckedListBox clb, byte val)
    {
      var items = clb.Items;

      for (var i = 0; i < items.Count; i++)
      {
        var obj = items[i] as ObjectContainerStr<object>;
        if (obj == null) continue;

        var diff = ((val & (byte) obj) != 0);
        clb.SetItemChecked(clb.Items.IndexOf(obj), diff);
      }
    }

    public static void Update(this CheckedListBox clb, byte val, Type enumType)
    {
      var enumBaseType = Enum.GetValues(enumType);
      // Leaves the checks alone while focus is inside the list, so a value arriving from the
      // device does not overwrite what the user is editing.
      if (clb.ContainsFocus) return;

      foreach (var item in enumBaseType)
      {
        // Items come from Enum.GetValues, so they are enum values and take the direct byte cast.
        var obj = item as ObjectContainerStr<object>;
        byte objB;
        if (obj == null)
          objB = (byte)item;
        else
          objB = (byte)obj.Obj;

        var diff = ((val & objB) != 0);
        clb.SetItemChecked(clb.Items.IndexOf(item), diff);
      }

    }
  }
}
