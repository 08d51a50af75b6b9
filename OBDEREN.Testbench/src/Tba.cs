using OBDEREN.ComInterfaces;
using OBDEREN.MixedSignalBoards;
using OBDEREN.MixedSignalDevices;

namespace OBDEREN.Testbench
{
    /// <summary>
    /// Testbench of a device TDevice, reached through the communicator TCom on the board TBoard.
    /// </summary>
    public class Tba<TDevice, TCom, TBoard> : TbBase
        where TDevice : DeviceBase, new()
        where TCom : ComBase, new()
        where TBoard : BoardBase, new()
    {
        public Tba()
        {
        }

        /// <summary>
        /// Parts given as null are created by Init.
        /// </summary>
        public Tba(TDevice device, TCom com, TBoard board)
        {
            Device = device;
            Com = com;
            Board = board;
        }

        public TDevice Device { get; private set; }

        public TCom Com { get; private set; }

        public TBoard Board { get; private set; }

        public override ComBase ComB => Com;

        public override DeviceBase DeviceB => Device;

        public override void Init()
        {
            Device = Device ?? new TDevice();
            Com = Com ?? new TCom();
            Board = Board ?? new TBoard();
            Device.SetCommunicator(Com);
            Board.SetCommunicator(Com);
            JoinAll();
            // The compiler's Device, Com and Board variables are read from the bench when its
            // template runs, so it has to run again now that they exist.
            BackgrWorker.UpdateTbTypes();
        }

        public override bool Connect(string port)
        {
            if (!Com.Open(port))
                return false;
            Board.Init();
            return true;
        }

        public override bool CleanUp(bool tbResult)
        {
            var ret = Board.CleanUp();
            Com.Close();
            return ret;
        }

        protected override void JoinAll()
        {
            base.JoinAll();
            Join(Device);
            Join(Com);
            Join(Board);
        }
    }
}
