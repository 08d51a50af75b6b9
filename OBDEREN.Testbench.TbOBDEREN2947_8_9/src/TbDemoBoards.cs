/*
 * Defines testbench classes that each pair the OBDEREN2947_8_9 device with one communication
 * interface and one board type through the generic Tba base, plus two script classes that read a
 * testbench's Device, Board, Com and BackgrWorker. Every testbench's CleanUp closes the interface
 * and reports progress and errors through PublishMessage. Init always runs the base initialisation
 * first. The ComMunduino and ComDC590 variants then give the device's auto-detect routine to the
 * interface as TalkToDevice, and the ComDC590 ones also copy the board's identification settings
 * onto the interface.
 */
using System;
using OBDEREN.Testbench;
using OBDEREN.ComInterfaces;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables;
using OBDEREN.Observables.Messaging;
using OBDEREN.MixedSignalBoards;
using OBDEREN.Observables.Background;

public class Script_Dummy_New : IGetAction
{
    public Func<object, object> GetAction()
    {
        OBDEREN.Testbench.TbOBDEREN2947_8_9.TbMunduinoOBDEREN2947_8_9 Info = (OBDEREN.Testbench.TbOBDEREN2947_8_9.TbMunduinoOBDEREN2947_8_9)null;
        if (Info == null)
            return null;
        var dev = Info.Device;
        var board=Info.Board;
        var com = Info.Com;
        var worker = Info.BackgrWorker;
        return null;
    }
}

/// <summary>
/// The action takes the testbench as a plain object and reads its Device, Board, Com and
/// BackgrWorker into locals.
/// </summary>
public class Script_DUMMY : IExecute
{
    Action<object> IExecute.Action
    {
        get { return (x) => {
                        // An explicit cast is used, so a non-null argument of any other type
                        // throws InvalidCastException when the action runs, while a null argument
                        // passes the cast.
                        OBDEREN.Testbench.TbOBDEREN2947_8_9.TbMunduinoOBDEREN2947_8_9 Info = (OBDEREN.Testbench.TbOBDEREN2947_8_9.TbMunduinoOBDEREN2947_8_9)x;
                        
                        Func<dynamic, dynamic> toSeconds = h => h * 3600.0;
                            var dev = Info.Device;
                            var board=Info.Board;
                            var com = Info.Com;
                            var worker = Info.BackgrWorker;
                        };
        }
    }
}

namespace OBDEREN.Testbench.TbOBDEREN2947_8_9
{
    /// <summary>
    /// Summary description for OBDEREN29xx_8_9.
    /// </summary>
    public class TbMundOBDEREN2947_8_9 : Tba<OBDEREN2947_8_9, ComMunduino, BoardBaseDemo_OBDEREN2947_8_9>
    {
        #region Cleanup
        /// <summary>
        /// Returns true when the interface was closed or was null, and false when Close throws;
        /// tbResult does not affect the outcome.
        /// </summary>
        public override bool CleanUp(bool tbResult)
        {
            PublishMessage(MsgType.Verbose, "Will clean-up everything now...");
            try
            {
                // A testbench whose interface was never created still cleans up without error.
                if (Com != null)
                    Com.Close();
            }
            catch (Exception e)
            {
                // The exception is reported instead of rethrown, so a caller only sees the false
                // return and the published message.
                PublishMessage(MsgType.Error, "CleanUp: " + e.Message);
                return false;
            }
            PublishMessage(MsgType.Verbose, "Finished cleaning-up everything");
            return true;
        }
        #endregion Cleanup

        #region Init
        public override bool InitDefault()
        {
            // Short-circuit evaluation means auto-detection runs only when the interface is not
            // already connected; for example, with IsConnected true, EserAutoDetect is never
            // called.
            return Com.IsConnected || Device.EserAutoDetect();
        }
        public override void Init()
        {
            base.Init();
            // Assigns the method itself as a delegate, not its result, so the interface can call
            // auto-detection later.
            Com.TalkToDevice = Device.EserAutoDetect;
        }
        #endregion
    } // TbMundOBDEREN2947_8_9

    /// <summary>
    /// Same cleanup as the ComMunduino testbench, but over the ComMunduinoBinIF interface, and
    /// without wiring auto-detection.
    /// </summary>
    public class TbMundBinIFLTC2947_8_9 : Tba<OBDEREN2947_8_9, ComMunduinoBinIF, BoardBaseDemo_OBDEREN2947_8_9>
    {
        #region Cleanup
        public override bool CleanUp(bool tbResult)
        {
            PublishMessage(MsgType.Verbose, "Will clean-up everything now...");
            try
            {
                if (Com != null)
                    Com.Close();
            }
            catch (Exception e)
            {
                PublishMessage(MsgType.Error, "CleanUp: " + e.Message);
                return false;
            }
            PublishMessage(MsgType.Verbose, "Finished cleaning-up everything");
            return true;
        }
        #endregion Cleanup

        #region Init
        public override bool InitDefault()
        {
            // Success depends only on the existing connection; no detection is attempted here.
            return Com.IsConnected;
        }
        public override void Init()
        {
            base.Init();
        }
        #endregion
    } // TbMundBinIFLTC2947_8_9

    /// <summary>
    /// Same as the BinIF testbench above, except the board type is DC2732A_OBDEREN2949.
    /// </summary>
    public class TbMundBinIFLTC2949 : Tba<OBDEREN2947_8_9, ComMunduinoBinIF, DC2732A_OBDEREN2949>
    {
        #region Cleanup
        public override bool CleanUp(bool tbResult)
        {
            PublishMessage(MsgType.Verbose, "Will clean-up everything now...");
            try
            {
                if (Com != null)
                    Com.Close();
            }
            catch (Exception e)
            {
                PublishMessage(MsgType.Error, "CleanUp: " + e.Message);
                return false;
            }
            PublishMessage(MsgType.Verbose, "Finished cleaning-up everything");
            return true;
        }
        #endregion Cleanup

        #region Init
        public override bool InitDefault()
        {
            return Com.IsConnected;
        }
        public override void Init()
        {
            base.Init();
        }
        #endregion
    } // TbMundBinIFLTC2949

    /// <summary>
    /// Uses the ComDC590 interface and also exposes a Measure pass-through to the device.
    /// </summary>
    public class TbDC590OBDEREN2947_8_9 : Tba<OBDEREN2947_8_9, ComDC590, BoardBaseDemo_OBDEREN2947_8_9>
    {
        #region Cleanup
        public override bool CleanUp(bool tbResult)
        {
            PublishMessage(MsgType.Verbose, "Will clean-up everything now...");
            try
            {
                if (Com != null)
                    Com.Close();
            }
            catch (Exception e)
            {
                PublishMessage(MsgType.Error, "CleanUp: " + e.Message);
                return false;
            }
            PublishMessage(MsgType.Verbose, "Finished cleaning-up everything");
            return true;
        }
        #endregion Cleanup

        #region Init
        public override void Init()
        {
            base.Init();
            // The board's ID string and exact-match flag are copied to the interface before the
            // auto-detect delegate is set, so both are in place before TalkToDevice is assigned.
            Com.BoardIDString = Board.BoardIDString;
            Com.BoardIDStringExactMatch = Board.BoardIDStringExactMatch;
            Com.TalkToDevice = Device.EserAutoDetect;
        } // Init
        public override bool InitDefault()
        {
            // As with the ComMunduino testbench, auto-detection runs only when the interface is
            // not yet connected.
            return Com.IsConnected || Device.EserAutoDetect();
        }
        #region Measure
        /// <summary>
        /// Forwards all three arguments unchanged to Device.Measure and returns its result.
        /// </summary>
        public bool Measure(double seconds, bool start, bool stop)
        {
            return Device.Measure(seconds, start, stop);
        }
        #endregion
        #endregion
    } // TbDC590OBDEREN2947_8_9

    /// <summary>
    /// Identical to the testbench above apart from using the DC2732A_OBDEREN2949 board type, whose
    /// identification settings are copied in Init.
    /// </summary>
    public class TbDC590OBDEREN2949 : Tba<OBDEREN2947_8_9, ComDC590, DC2732A_OBDEREN2949>
    {
        #region Cleanup
        public override bool CleanUp(bool tbResult)
        {
            PublishMessage(MsgType.Verbose, "Will clean-up everything now...");
            try
            {
                if (Com != null)
                    Com.Close();
            }
            catch (Exception e)
            {
                PublishMessage(MsgType.Error, "CleanUp: " + e.Message);
                return false;
            }
            PublishMessage(MsgType.Verbose, "Finished cleaning-up everything");
            return true;
        }
        #endregion Cleanup

        #region Init
        public override void Init()
        {
            base.Init();
            Com.BoardIDString = Board.BoardIDString;
            Com.BoardIDStringExactMatch = Board.BoardIDStringExactMatch;
            Com.TalkToDevice = Device.EserAutoDetect;
        } // Init
        public override bool InitDefault()
        {
            return Com.IsConnected || Device.EserAutoDetect();
        }
        #region Measure
        /// <summary>
        /// Same forwarding as the other Measure: the device's result is returned unchanged.
        /// </summary>
        public bool Measure(double seconds, bool start, bool stop)
        {
            return Device.Measure(seconds, start, stop);
        }
        #endregion
        #endregion
    } // TbDC590OBDEREN2949
} // OBDEREN.Testbench.TbOBDEREN2947_8_9
