using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalBoards
{
    /// <summary>
    /// Embedded system to handle commandline communication of DC590 compatible demo boards.
    /// So far, demo boards implemented by this class are:
    ///   DC2732A-A: Battery Cell Monitor, containing 
    ///     Primary Cell monitor: OBDEREN6804-1
    ///     Secondary Current Shunt monitor: OBDEREN2949
    /// </summary>
    public class DC2732A_OBDEREN2949 : BoardBase
    {
        #region Members
        /// <summary>
        /// Both chips map to the same DC2732 board column, so either one identifies this class. The
        /// rows differ only in chip name and class short name.
        /// </summary>
        public string[][] BoardIDString = new string[][]
        {
            new string[] { "OBDEREN2949", "Cls", "D2949", null, null, "DC", "DC2732", null, },
            new string[] { "OBDEREN6804-1", "Cls", "D6804", null, null, "DC", "DC2732", null, },
        };
        /// <summary>
        /// Parallel to each BoardIDString row, one flag per column. Changing the row length means
        /// changing this array to match.
        /// </summary>
        public bool[] BoardIDStringExactMatch = new bool[] { true, true, true, false, false, true, false, false, };
        #endregion

        #region Init
        public override void Init()
        {
            // SCL on pin 6 is ALERTB on all DC2334A and DC2732A
            // SDA on pin 5 is GPIO on all DC2334A and DC2732A

            ComDC590 com590 = ComSer as ComDC590;
            // Pin access requires the DC590 communicator type. Any other type, or no communicator,
            // ends Init with no message.
            if (com590 == null)
                return;
            if (!com590.IsOpen)
                return;

            bool d34;
            bool d35;
            // Short-circuit order matters here: both drivers are disabled before the pins are read
            // back, and nothing further runs after the first failure. Both out values are only
            // read when every call succeeded.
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
                // A failed chain is reported only as Info, not thrown, so the board is still
                // usable without pin control.
                PublishMessage(MsgType.Info, "Failed to disabled drivers on Linduino pins 2 (GPIO) and 3 (ALERTB)! This is normal if standard Linduino with default DC590B sketch is used!");
            }
        }
        #endregion

        #region SetCleanUpSequence

        /// <summary>
        /// Nothing is acquired in Init, so cleanup has no work and always reports success.
        /// </summary>
        public override bool CleanUp()
        {
            return true;
        }
        #endregion
    }
}
