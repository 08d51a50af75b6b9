using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalBoards
{
    /// <summary>
    /// Embedded system to handle commandline communication of DC590 compatible demo boards.
    /// So far, demo boards implemented by this class are:
    ///   DC2334A/DC2365A-A/(C/D) OBDEREN2947: USB Powermeter
    /// </summary>
    public class BoardBaseDemo_OBDEREN2947_8_9 : BoardBase
    {
        #region Members
        /// <summary>
        /// Each row identifies one supported chip. Every row has eight entries, and a column's
        /// position has the same meaning in all rows. A null entry means that field is not given
        /// for this board.
        /// </summary>
        public string[][] BoardIDString = new string[][]
        {
            new string[] { "OBDEREN2947", "Cls", "D2947", null, null, "DC", "DC2334", null, },
            new string[] { "OBDEREN2947-65", "Cls", "D2947-65", null, null, "DC", "DC2826A", null, },
        };
        /// <summary>
        /// One flag per column of BoardIDString, so it must keep the same length of eight as every
        /// row. For example, index 0 is true, so the chip name column is compared exactly, while
        /// index 6 is false for the board number column.
        /// </summary>
        public bool[] BoardIDStringExactMatch = new bool[] { true, true, true, false, false, true, false, false, };
        #endregion

        #region Init
        public override void Init()
        {
            // SCL on pin 6 is ALERTB on all DC2334A, DC2365A etc.
            // SDA on pin 5 is GPIO on all DC2334A, DC2365A etc.

            ComDC590 com590 = ComSer as ComDC590;
            // Only a DC590 communicator has pin control, so any other communicator, or none,
            // leaves the board untouched.
            if (com590 == null)
                return;
            if (!com590.IsOpen)
                return;

            bool d34;
            bool d35;
            // The && chain stops at the first call that returns false, so later pins are not
            // changed after a failure. Both d34 and d35 are therefore assigned only when the whole
            // chain succeeds, which is the only branch that reads them.
            if (
                com590.GetPin(2, out d34) &&

                com590.SetPinOutputEnable(2, false) && // disable driver on GPIO pin
                com590.SetPinOutputEnable(3, false) && // disable driver on ALERT pin

                com590.GetPin(2, out d34) &&
                com590.GetPin(3, out d35)
            )
            {
                PublishMessage(MsgType.Info, "Successfully disabled drivers on Linduino pins 2 (GPIO={0}) and 3 (ALERTB={1}).",
                    d34, d35);
            }
            else
            {
                // Reported as Info rather than an error, since a failure is expected with some
                // firmware and Init still finishes.
                PublishMessage(MsgType.Info, "Failed to disabled drivers on Linduino pins 2 (GPIO) and 3 (ALERTB)! This is normal if standard Linduino with default DC590B sketch is used!");
            }
        }
        #endregion

        #region SetCleanUpSequence

        /// <summary>
        /// Init allocates nothing and leaves the pins released, so there is nothing to undo and the
        /// cleanup always succeeds.
        /// </summary>
        public override bool CleanUp()
        {
            return true;
        }
        #endregion
    }
}
