/*
 * Keeps a polled set of device registers for the 2947 and 2949 derivates, along with helpers for
 * fast-channel LSB scaling, aux mux bytes and reads from the 68xx cell-monitor chain. Callers add
 * or remove addresses or named groups, which only marks the list as changed. The next AutoUpdate
 * rebuilds the read plan: nearby registers merge into block reads, FIFO registers are isolated,
 * and group markers replace individual registers. Each AutoUpdate pass reads the FIFO registers,
 * or in FastSSHT mode triggers ADCV/RDCV on the cell-monitor chain. Slower registers are read only
 * on countdown passes, and the FIFO read length adapts to the time between calls. The group tables
 * come from InitAutoUpdate, keyed by Derivate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using OBDEREN.ComInterfaces;
using OBDEREN.Common;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;


namespace OBDEREN.MixedSignalDevices {
	public partial class OBDEREN2947_8_9:DeviceBase,IMemDerivate,IAsyncDeviceAccess,IDeviceAccess {
		#region AutoUpdate
		/// <summary>
		/// Maps each auto-update group to the addresses it adds. The All, AllPage0 and CellMonitors
		/// entries hold their own enum value cast to int, which ReBuildAutoUpdateList and
		/// AutoUpdate treat as group markers rather than register addresses.
		/// </summary>
		Dictionary<AutoUpdateGroups, int[]> _autoUpdateGroupsDict;
		Dictionary<AutoUpdateGroups, string> _autoUpdateGroupNamesDict;
		/// <summary>
		/// Addresses that ReBuildAutoUpdateList puts back into the unsorted list on every rebuild,
		/// so they are polled even if the caller never added them.
		/// </summary>
		int[] _autoUpdateDefaultAddr;
		/// <summary>
		/// Chunk sizes in bytes for one FIFO poll. AutoUpdate issues one ReadRegs per entry, and
		/// the AutoUpdateDefaultFifoReadSamples setter rebuilds the array.
		/// </summary>
		public int[] AutoUpdateDefaultFifoReadBytes;

		/// <summary>
		/// Set once ADCV/RDCV has gone out in the current AutoUpdate pass, so the cell-monitor read
		/// and the FastSSHT FIFO path do not both trigger it. AutoUpdate clears it before walking
		/// the list.
		/// </summary>
		bool _autoUpdateAdcvSend;
		public Action AutoUpdatePreAdcv;
		public Action AutoUpdatePostAdcv;


		readonly byte _pre_Mask;
		readonly byte _div_Mask;
		Type _atomRegs;
		public void SetFastLSBsFinalRevision2949() {
			Mem2949.AtomLSB[247] = 7.6037109375e-06;
			Mem2949.AtomLSB[248] = 7.6037109375e-06;
			Mem2949.AtomLSB[249] = 0.00037518310546875;
			Mem2949.AtomLSB[250] = 0.00037518310546875;
		}

		public void SetFastLSBs1stSilicon2949() {

			Mem2949.AtomLSB[247] = 6.4172253486665e-06;
			Mem2949.AtomLSB[248] = 6.4172253486665e-06;
			Mem2949.AtomLSB[249] = 0.0003166394086513076;
			Mem2949.AtomLSB[250] = 0.0003166394086513076;

		}

		/// <summary>
		/// Only revisions 0 and 7 have preset values; any other revision leaves the LSB table
		/// unchanged.
		/// </summary>
		public void SetFastLSBs2949(int revision) {
			switch(revision) {
				case 0:
					SetFastLSBs1stSilicon2949();
					break;
				case 7:
					SetFastLSBsFinalRevision2949();
					break;
			}
		}
		/// <summary>
		/// Entries 247 and 248 are the atoms polled by the FastI1 and FastI2 groups and take ilsb;
		/// 249 and 250 (FastBAT, FastAux) take vlsb.
		/// </summary>
		public void SetFastLSBs2949(double ilsb, double vlsb) {
			Mem2949.AtomLSB[247] = ilsb;
			Mem2949.AtomLSB[248] = ilsb;
			Mem2949.AtomLSB[249] = vlsb;
			Mem2949.AtomLSB[250] = vlsb;
		}
		/// <summary>
		/// Returns the two mux codes in the order given, without any validation.
		/// </summary>
		public byte[] GetMuxCfgBytes(Mem2949.AuxMux first,Mem2949.AuxMux second) {
			return new byte[] {(byte)first,(byte)second};
		}

		/// <summary>
		/// Returns null after publishing a warning unless the regex finds exactly two matches and
		/// both parse case-insensitively as AuxMux names. With pos1st false the second match
		/// becomes byte 0, so a name listing X then Y yields [Y, X]; pos1st true keeps the textual
		/// order.
		/// </summary>
		public byte[] GetMuxCfgBytes(string cfgStr,bool pos1st = false) {
			var matches = _auxMuxRegex.Matches(cfgStr);
			if(matches.Count != 2) {
				PublishMessage(MsgType.Warning, "GetMuxCfgBytes: Name must contain two MUX channels ({0})",cfgStr);
				return null;
			}
			var first = matches[0].Value;
			var second = matches[1].Value;
			Mem2949.AuxMux first2949, second2949;
			if(!Enum.TryParse(first,true,out first2949) || !Enum.TryParse(second,true,out second2949)) {
				PublishMessage(MsgType.Warning, "GetMuxCfgBytes: Name must contain two MUX channels ({0})",cfgStr);
				return null;
			}
			var muxBytes = pos1st ? new [] {(byte)first2949,(byte)second2949} : new [] {(byte)second2949,(byte)first2949} ;
 			PublishMessage(MsgType.Info, "GetMuxCfgBytes: {0} translated to {1}",cfgStr,muxBytes.EnumerableToString("X"));
			return muxBytes;
		}
		// ReSharper disable once InconsistentNaming
		const byte SpecialPre = 7;
		// ReSharper disable once InconsistentNaming
		const double InternalPeriod = 1e-6;
		// ReSharper disable once InconsistentNaming
		// ReSharper disable once UnusedMember.Local
		const double ExternalCrystalPeriod = 1.0/(4000000);
		readonly double _specialClockFactor;
		bool _clkModIntEnabled;
		bool _clkModExtEnabled;
		// ReSharper disable once InconsistentNaming

		const double PdFac = 3.05176e-05;

		public bool DoubleWrRgsctrlIaddr;
		const bool _obderen2949Only = false;
		const bool _obderen68xxOnly = true;
		public bool RandADCmds;
		public bool RandRDCmdCodes;
		List<CmdCode68xx> ADCmdCodeList;
		List<CmdCode68xx> RDCmdCodeList;
		List<CmdCode68xx> Only68xxCmdCodeList;
		List<ADCMode68xx> ADCmdModeList;
		/// <summary>
		/// Group preselected by InitAutoUpdate: AllPage0, or Ivpt for the 2949.
		/// </summary>
		public AutoUpdateGroups AutoUpdateDefaultGroup { 
			get;
			private set;
		}
		
		/// <summary>
		/// Fills the address and name tables for the current Derivate; derivates other than 2947
		/// and 2949 get neither table from this method.
		/// </summary>
		private void InitAutoUpdate() {
			AutoUpdateDefaultGroup = AutoUpdateGroups.AllPage0;
			switch (Derivate) {
				case Derivates.OBDEREN2947:
					_autoUpdateDefaultAddr = new[] {240, 255};
					_autoUpdateGroupsDict = new Dictionary<AutoUpdateGroups, int[]> {
						{AutoUpdateGroups.AllNoCfg, new [] {0,6,
							12,16,
							22,28,
							82,80,
							66,64,
							70,68,
							86,84,
							128,129,
							130,131,
							133,139,
							135,132,
							134,128,
							103,144,
							160,147,
							164,90,
							88,162,
							176,179,
							182,185,
							188
						 }
						},
						{AutoUpdateGroups.ChargeEnergyTb1, new [] {0,6,
							12
						 }
						},
						{AutoUpdateGroups.ChargeEnergyTb2, new [] {16,22,
							28
						}},
						{AutoUpdateGroups.TrackersMinMax, new [] {82,80,
							66,64,
							70,68,
							86,84,
							90,88
						 }
						},
						{AutoUpdateGroups.VoltageMinMax, new [] {82,80}
						},
						{AutoUpdateGroups.CurrentMinMax, new [] {66,64}
						},
						{AutoUpdateGroups.PowerMinMax, new [] {70,68}
						},
						{AutoUpdateGroups.TempMinMax, new [] {86,84}
						},
						{AutoUpdateGroups.StatusNAlerts, new [] {128,129,
							130,131,
							133,139,
							135,132,
							134,128,
							103
						 }
						},
						{AutoUpdateGroups.Ivpt, new [] {144,
							160,147,
							162
						 }
						},
						{AutoUpdateGroups.Vcc, new [] {164,90,
							88
						 }
						},
						{AutoUpdateGroups.CurrHist, new [] {176,179,
							182,185,188
						 }
						},
						{AutoUpdateGroups.All, new[]{(int)AutoUpdateGroups.All}},
						{AutoUpdateGroups.AllPage0, new[]{(int)AutoUpdateGroups.AllPage0}},
					};
					// Lists exactly the groups of the address table above, in both derivate
					// branches, so every group offered through AutoUpdateGroupsEnum resolves in
					// GetAutoUpdateGroupArray.
					_autoUpdateGroupNamesDict = new Dictionary<AutoUpdateGroups,string> {
							{AutoUpdateGroups.ChargeEnergyTb1,"Charge/Energy/TB1"},
							{AutoUpdateGroups.ChargeEnergyTb2,"Charge/Energy/TB2"},
							{AutoUpdateGroups.TrackersMinMax,"C, V, P, Temp. Min/Max"},
							{AutoUpdateGroups.VoltageMinMax,"Voltage Min/Max"},
							{AutoUpdateGroups.CurrentMinMax,"Current Min/Max"},
							{AutoUpdateGroups.PowerMinMax,"Power Min/Max"},
							{AutoUpdateGroups.TempMinMax,"Temp. Min/Max"},
							{AutoUpdateGroups.StatusNAlerts,"Status, Alert registers"},
							{AutoUpdateGroups.Ivpt,"Current, Voltage, Power, Temp."},
							{AutoUpdateGroups.Vcc,"DVCC supply (incl. trackers)"},
							{AutoUpdateGroups.CurrHist,"Current History"},
							{AutoUpdateGroups.AllNoCfg,"All but conf.regs."},
							{AutoUpdateGroups.All,"All Registers / Values"},
							{AutoUpdateGroups.AllPage0,"Page0 Registers / Values"}
					};
					break;
				case Derivates.OBDEREN2949:
					AutoUpdateDefaultGroup = AutoUpdateGroups.Ivpt;
					_autoUpdateDefaultAddr = new[] {240, 255};
					_autoUpdateGroupsDict = new Dictionary<AutoUpdateGroups, int[]> {
						{AutoUpdateGroups.ChargeEnergyTb1, new [] {0,6,
							12
						 }
						},
						{AutoUpdateGroups.ChargeEnergyTb2, new [] {16,22,
							28
						}},
						{AutoUpdateGroups.ChargeTb3, new [] {36,44}},
						{AutoUpdateGroups.EnergyTb4, new [] {52,60}},
						{AutoUpdateGroups.TrackersMinMax, new [] {82,80,
							66,64,
							70,68,
							74,72,
							78,76,
							86,84,
							90,88,
							94,92,
							98,96
						 }
						},
						{AutoUpdateGroups.StatusNAlerts, new [] {128,129,
							130,131,
							132,133,
							134,135
							,221
						 }
						},
						{AutoUpdateGroups.Ivpt, new [] {144,150,
							147,153,
							160,162,
							166,168
						 }
						},
						{AutoUpdateGroups.FastI1, new [] {247}},
						{AutoUpdateGroups.FastI2, new [] {248}},
						{AutoUpdateGroups.FastBAT, new [] {249}},
						{AutoUpdateGroups.FastAux, new [] {250}},
						{AutoUpdateGroups.All, new[]{(int)AutoUpdateGroups.All}},
						{AutoUpdateGroups.CellMonitors, new[]{(int)AutoUpdateGroups.CellMonitors}},
						{AutoUpdateGroups.AllPage0, new[]{(int)AutoUpdateGroups.AllPage0}},
					};
					
					
					
					_autoUpdateGroupNamesDict = new Dictionary<AutoUpdateGroups,string> {
						{AutoUpdateGroups.ChargeEnergyTb1,"Charge/Energy/TB1"},
						{AutoUpdateGroups.ChargeEnergyTb2,"Charge/Energy/TB2"},
						{AutoUpdateGroups.ChargeTb3,"Charge/TB3"},
						{AutoUpdateGroups.EnergyTb4,"Energy/TB4"},
						{AutoUpdateGroups.Ivpt,"Current, Voltage, Power, Temp."},
						{AutoUpdateGroups.TrackersMinMax,"C, V, P, Temp. Min/Max"},
						{AutoUpdateGroups.StatusNAlerts,"Status, Alert registers"},
						{AutoUpdateGroups.FastAux,"Fast Aux"},
						{AutoUpdateGroups.FastBAT,"Fast BAT"},
						{AutoUpdateGroups.FastI2,"Fast I2"},
						{AutoUpdateGroups.FastI1,"Fast I1"},
						{AutoUpdateGroups.All,"All Registers / Values"},
						{AutoUpdateGroups.CellMonitors,"Cell Voltages from Cell Monitors"},
						{AutoUpdateGroups.AllPage0,"Page0 Registers / Values"}
					};
					break;
			}
		}
		
		public Type GetGroupEnumType() {
			return typeof (AutoUpdateGroups);
		}
		public IEnumerable<KeyValuePair<AutoUpdateGroups,string>> AutoUpdateGroupsEnum { 
			get {
				return _autoUpdateGroupNamesDict.AsEnumerable();
			}
		}
		/// <summary>
		/// Returns null, instead of throwing, for a group that has no name for this derivate.
		/// </summary>
		public string GetAutoUpdateGroupName(AutoUpdateGroups group) {
			string returnString;
			return _autoUpdateGroupNamesDict.TryGetValue(group,out returnString) ? returnString : null;
		}
		/// <summary>
		/// Uses the indexer, so a group missing for this derivate (for example FastI1 on the 2947)
		/// throws KeyNotFoundException.
		/// </summary>
		public int[] GetAutoUpdateGroupArray(AutoUpdateGroups group) {
			return _autoUpdateGroupsDict[group];
		}

		/// <summary>
		/// Marker groups such as All add their own enum value, which the rebuild turns into a
		/// whole-page read.
		/// </summary>
		public void AutoUpdateChange(AutoUpdateGroups grp, bool add) {
			AutoUpdateChange(_autoUpdateGroupsDict[grp], add);
		}
		public void AutoUpdateChange(IEnumerable<int> addr, bool add) {
			foreach (var regAddr in addr) {
				if(add) {
					AutoUpdateAdd(regAddr);
				}
				else {
					AutoUpdateRemove(regAddr);
				}
			}
		}
		
		/// <summary>
		/// Duplicates are ignored, and the changed flag is set only on a real change; the read plan
		/// is rebuilt lazily by the next AutoUpdate.
		/// </summary>
		public void AutoUpdateAdd(int addr) {
			if(_autoUpdateListUnsorted.Contains(addr)) return;
			_autoUpdateListUnsorted.Add(addr);
			_autoUpdateListChanged = true;
		}
		public void AutoUpdateRemove(int addr) {
			if(!_autoUpdateListUnsorted.Contains(addr)) return;
			_autoUpdateListUnsorted.Remove(addr);
			_autoUpdateListChanged = true;
		}
		/// <summary>
		/// The default addresses go too, but ReBuildAutoUpdateList re-adds them.
		/// </summary>
		public void AutoUpdateClear() {
			_autoUpdateListUnsorted.Clear();
			_autoUpdateListChanged = true;
		}
		public bool AutoUpdateEnableMcp { 
			get;
			set;
		}
		public Action AutoUpdateSuspendedAction { 
			get;
			set;
		}

		/// <summary>
		/// Builds _autoUpdateList, which maps a start address to the byte count of one read, from
		/// the unsorted address list. Runs under a lock on the unsorted list and resets
		/// _autoUpdateListChanged on both exits.
		/// </summary>
		void ReBuildAutoUpdateList() {
			lock(_autoUpdateListUnsorted) {
				//AutoUpdateList will be sorted during adding to the dictionary!
				
				//First add all regs from the _autoUpdateDefaultAddr (STATUS-Reg and Fifo)
				//if not already partially (or fully) contained:
				//it is useful to have them in the _autoUpdateListUnsorted, because then
				//the search for AtomMembers can find them as well, making everything
				//neat and nice...
				
				foreach (var dftlAddr in _autoUpdateDefaultAddr.Where(dftlAddr => !_autoUpdateListUnsorted.Contains(dftlAddr))) {
					_autoUpdateListUnsorted.Add(dftlAddr);
				}
				
				//create the list of Reg-Addresses for Auto-Update and Apply Group-Logic:
				//o Multi-Byte-Registers: Just add the first Byte-Register and remove all other group-member registers
				//o Atom registers: add the Atom register and remove all individual registers belonging to that Atom
				
				_autoUpdateList.Clear();
				var lastGroup = AutoUpdateGroups.AllPage0;
				bool needFifoAdd = false;
				foreach (var regAddrRaw in _autoUpdateListUnsorted) {
					// A value at or below lastGroup in enum order is a group marker, not a
					// register. lastGroup starts at AllPage0 and moves to just below each accepted
					// marker, so only a later marker ordered strictly lower can replace it.
					var group = (AutoUpdateGroups)regAddrRaw; 
					if(group <= lastGroup) {
						//remove group, add single element of list to restart from new element:
						_autoUpdateList.Remove((int)lastGroup + 1);
						lastGroup = group - 1;
						foreach (var oe in _autoUpdateList.Where(a => !IsFifoReg(a.Key) && a.Key >= 0)
							.ToArray()) {
							_autoUpdateList.Remove(oe.Key);
						}
						// The marker entry gets length 0; AutoUpdate dispatches on the key, not
						// the length.
						_autoUpdateList.Add(regAddrRaw, 0);
					}
					else {
						//Handle special Fifo:  
						var isFifoReg = IsFifoReg(regAddrRaw);
						if(isFifoReg)
							needFifoAdd = true;
						// Once a marker is in place, individual registers and higher-ordered
						// markers are skipped; only FIFO registers still get entries.
						if(lastGroup < AutoUpdateGroups.AllPage0 && !isFifoReg)
							continue;
						
						//  Multi- and Atom-Registers
						int regByte;
						// A register inside an atom is replaced by the atom's first byte with the
						// full atom size. It is added once, however many of the atom's bytes were
						// requested.
						if(IsPartOfAtom(regAddrRaw,out regByte)) {
							if(!_autoUpdateList.ContainsKey(regByte))
								_autoUpdateList.Add(regByte,(int)GetAtomSize(regByte));
						}
						else
							_autoUpdateList.Add(regAddrRaw,1);
					}
				}
				// A value of 0 makes the next AutoUpdate do a full slow read and then start the
				// FIFO countdown. A value of -1 means no FIFO register is polled, so every pass
				// reads everything.
				if(needFifoAdd) {
					_fifoReads = 0;
				}
				else {
					_fifoReads = -1;
				}
				
				//special treatment for page0: separate consecutive registers lists of fifoRegLst.Length or more into
				//Fifo-read and normal reads;
				if(lastGroup != 0) {
					// Reached when lastGroup is not the enum's zero value. The merge and split
					// passes are skipped, and the list keeps one entry per register, atom or
					// marker.
					_autoUpdateListChanged = false;
					return;
				}
				
				// Merges entries into block reads. An entry starting at most 8 bytes after the
				// current block's last byte is absorbed when the widened span holds no FIFO
				// register. Example: 128 (length 1) then 133 gives offset 5 and span 6, so 128
				// becomes 6 bytes and 133 is zeroed; 139 then has offset 6 and span 12. Gap bytes
				// are read too.
				int lastAddr = -1;
				foreach (var addr in _autoUpdateList.Keys.ToArray()) {
					if (lastAddr != -1) {
						int lastAddrLastByte = lastAddr + _autoUpdateList[lastAddr] - 1;
						int addrLastByte = addr + _autoUpdateList[addr] - 1;
						int addrFirstOffset =  addr - lastAddrLastByte;
						int addrConsecutiveLen = addrLastByte - lastAddr + 1;
						int isFifoIndex;
						if(addrFirstOffset <= 8 && !ContainsFifoReg(lastAddr, addrConsecutiveLen,out isFifoIndex)) {
							_autoUpdateList[addr] = 0;
							_autoUpdateList[lastAddr] = addrConsecutiveLen;
						}
						else {
							lastAddr = addr;
						}
					}
					else {
						lastAddr = addr;
					}
				}
				//second loop for removing zeroed entries
				foreach (var pair in _autoUpdateList.Where(x => x.Value == 0).ToArray()) {
					_autoUpdateList.Remove(pair.Key);
				}
				
				// pass for proper splitting of Fifo-Reads:
				foreach (var addr in _autoUpdateList.Keys.ToArray()) {
					var addrMod = addr;
					while (true) { 
						var addrLen = _autoUpdateList[addrMod];
						int isFifoIndex;
						if(addrLen <= 1 || !ContainsFifoReg(addrMod, addrLen,out isFifoIndex)) 
							break;
						// FIFO at the block start: it keeps length 1, and the rest becomes a new
						// entry one byte later.
						if (addrMod == isFifoIndex) {
							_autoUpdateList[isFifoIndex] = 1;
							addrMod = isFifoIndex + 1;
							_autoUpdateList[addrMod] = addrLen - 1;
						}
						else {
							_autoUpdateList[addrMod] = isFifoIndex - addrMod;
							_autoUpdateList[isFifoIndex] = 1;
							addrLen = addrLen - 1 - _autoUpdateList[addrMod];
							if (addrLen == 0)
								break;
							if(addrLen < 0)
								throw new Exception("This should newer happen!!!!");
							addrMod = isFifoIndex + 1;
							_autoUpdateList[addrMod] = addrLen;
						}
					}
				}

				_autoUpdateListChanged = false;
			}
		}
		public int AutoUpdateDefaultFifoReadTotalBytes
		{
			get {
				return AutoUpdateDefaultFifoReadBytes.Sum();
			}
		}

		/// <summary>
		/// Each FIFO sample takes 3 bytes, so the sample count is the total of the chunk bytes
		/// divided by 3.
		/// </summary>
		public int AutoUpdateDefaultFifoReadSamples {
			get {
				return AutoUpdateDefaultFifoReadTotalBytes / 3;
			}
			// A request above AutoUpdateDefaultFifoMaxReadBytes is split into chunks of that
			// maximum rounded down to a multiple of 3, so no sample straddles two chunks, and the
			// last chunk takes the remainder. With a maximum of 100: fullLen is 99, and 50 samples
			// give 150 bytes, numArrays 2 and a last chunk of 51.
			set {
				var readBytes = value * 3;
				if(readBytes <= AutoUpdateDefaultFifoMaxReadBytes)
					AutoUpdateDefaultFifoReadBytes = new [] {readBytes};
				else {
					var fullLen = AutoUpdateDefaultFifoMaxReadBytes - AutoUpdateDefaultFifoMaxReadBytes % 3;
					var numArrays = readBytes / fullLen;
					if(numArrays * fullLen < readBytes)
						numArrays++;
					AutoUpdateDefaultFifoReadBytes = ArrayInt(numArrays,fullLen);
					AutoUpdateDefaultFifoReadBytes[numArrays - 1] = readBytes - (numArrays-1)*fullLen;
				}
			}
		}

		/// <summary>
		/// Init  function for autoupdate of ADCV values. Run after reset AND after every change of the ADCV-options.
		/// </summary>
		/// <returns></returns>
		public bool AutoUpdateCellMonitorInit() {
			if(IsoDaisyChainLength68xx == 0)
				return true;

			// Reads CFGA from the chain and copies it into the write buffer. Bit 0 of the first
			// byte follows ADCOpt and bit 2 is always set before the write-back. Returns true only
			// if the read returned data and the write succeeded.
			var rc = RdCmd68xx(0, 0, CmdCode68xx.RDCFGA, false);
			CopyDict68xxChain(CmdCode68xx.RDCFGA, CmdCode68xx.WRCFGA);
			var cfga = GetDict68xxReg(0, 0, CmdCode68xx.RDCFGA);
			if (ADCOpt)
				cfga |= 0x01;
			else
				cfga &= 0xFE;
			cfga |= 0x04;
			SetDict68xxChain(0, CmdCode68xx.WRCFGA, cfga);
			var wc = WrCmd68xx(0, CmdCode68xx.WRCFGA, 0, true);
			return rc != null && wc;
		}

		public int CellMonitorCellCount {
			get {
				return _cellMonitorCellCount;
			}
			// Rounds up to whole RDCV commands of 3 cells each: 10 cells become 12, so the first 4
			// entries of CellMonitorsAllRdcvs are polled. The stored count stays 10 and limits
			// publishing.
			set {
				var rest = value % 3;
				var fullLen = rest == 0 ? value : value + (3 - rest);
				AutoUpdateReadCellMonitorsRdcvs = CellMonitorsAllRdcvs.Take(fullLen / 3).ToArray();
				_cellMonitorCellCount = value;
			}
		}

		//All the things that have to be done if FastSSHT mode is enalbled, to prepare the data sampled
		//and stored in the OBDEREN2949 for reading. This will all be done at once, and ADCs will be started
		public bool SendAdcvRdcvRt() {
			// Uses non-short-circuit &, so every step, including the post callback, still runs
			// after an earlier failure. The Ret_ results are collected in the order the Cmd_ calls
			// were issued, with a fixed 1.5 ms wait between ADCV and the RDCVH read.
			var initOk = AutoUpdateCellMonitorInit();
			if(AutoUpdatePreAdcv != null)
				AutoUpdatePreAdcv();

			var adcvOk = initOk & Cmd_Adcv(0,ADCmdCode);
			// ReSharper disable once CommentTypo
			// let ADCs do their thing and wait until done
			_ICom.TSleep(0.0015);
			// ReSharper disable once CommentTypo
			// SSHT-Readouts are done with RDCVHs
			var rdcvOk = adcvOk & Cmd_ReadRDCVHs(ReadRDCVHsDefaultHSCount, true).CmdOk;
			Ret_Adcv();
			var retOk = rdcvOk & Ret_ReadRDCVHs() != null;
			if(AutoUpdatePostAdcv != null)
				AutoUpdatePostAdcv();
			return retOk;
		}
		public double ADCConversionTime
		{
			get
			{
				// Returns the seconds for one conversion, chosen by mode, by whether ADCha68xx is
				// zero, and by ADCOpt. For example, Normal7kHz with ADCha68xx 0 and ADCOpt false
				// gives 2.3e-3. Unknown modes give 0, so AutoUpdateReadCellMonitors never waits.
				switch (ADCmdMode)
				{
					case ADCMode68xx.Slow422HzMode:
						return ADCha68xx == 0
							? ADCOpt == false ? 12.8e-3 : 7.2e-3
							: ADCOpt == false ? 2.2e-3 : 1.2e-3;
					case ADCMode68xx.Fast27kHz:
						return ADCha68xx == 0
							? ADCOpt == false ? 1.1e-3 : 1.3e-3
							: ADCOpt == false ? 0.201e-3 : 0.23e-3;
					case ADCMode68xx.Normal7kHz:
						return ADCha68xx == 0
							? ADCOpt == false ? 2.3e-3 : 3.0e-3
							: ADCOpt == false ? 0.405e-3 : 0.501e-3;
					case ADCMode68xx.Filtered26Hz:
						return ADCha68xx == 0
							? ADCOpt == false ? 201.0e-3 : 4.4e-3
							: ADCOpt == false ? 34.0e-3 : 0.754e-3;
					default:
						return 0.0;
				}
			}
		}

		public bool AutoUpdateReadCellMonitors() {
			if (IsoDaisyChainLength68xx == 0) 
				return true;
			
			bool ret = true;
			// ADCV is sent at most once per AutoUpdate pass, and that send is shared with the
			// FastSSHT FIFO path.
			if (!_autoUpdateAdcvSend) {
				_autoUpdateAdcvSend = true;
				ret &= SendAdcvRdcvRt();
			}
			var cellVoltages = new double[IsoDaisyChainLength68xx * AutoUpdateReadCellMonitorsRdcvs.Length * 3];
			//timetamp is set in send_adcv...
			double convTime = ADCConversionTime;
			
			// Holds seconds. If the last ADCV is younger than one conversion, the remaining time
			// is slept and skip2949 is cleared. Otherwise, the RDCV equal to RDCmdCode is skipped
			// when the 2949 sits on top of the chain.
			var msec = (DateTime.Now - LastAdcvTimestamp).TotalSeconds;
			bool skip2949 = true;
			if (msec < convTime) {
				SleepSeconds(convTime - msec);
				skip2949 = false;
			}
			foreach (var rdcvx in AutoUpdateReadCellMonitorsRdcvs) {
				if(skip2949 && Obderen2949OnTopOfIsoDaisyChain && RDCmdCode == rdcvx)
					continue;
				RdCmd68xx(0, 0, rdcvx, false);
			}
			// publish cell monitor voltages to DMM
			var idx = 0;
			int cellMonitorvoltagesIdx = 0;
			// Fills cellVoltages chip by chip, 3 slots per RDCV. Each published cell uses a key
			// built from AutoUpdateCellMonitorsDmmFormat with the chip and cell index, and is
			// stamped with LastAdcvTimestamp.
			for (byte ic_idx = 0; ic_idx < IsoDaisyChainLength68xx; ic_idx++) {
				cellMonitorvoltagesIdx = 0;
				foreach (var rdcvx in AutoUpdateReadCellMonitorsRdcvs) {
					for (byte vcell_idx = 0; vcell_idx < 3;vcell_idx++) {
						var voltage = GetDict68xxRdcvVolt(ic_idx, vcell_idx, rdcvx);
						cellVoltages[idx++] = voltage;
						// Stops publishing a chip's cells once the index reaches
						// CellMonitorCellCount; the array slots stay aligned at 3 per RDCV.
						if(cellMonitorvoltagesIdx >= CellMonitorCellCount) continue;
						var dmmKey = String.Format(AutoUpdateCellMonitorsDmmFormat,ic_idx,cellMonitorvoltagesIdx);
						PublishMessage(dmmKey,
							new ObjectContainer<double, DateTime>(voltage,LastAdcvTimestamp));
						cellMonitorvoltagesIdx++;
					}
				}
			}
			// The full array, including the unpublished padding slots, goes out under the ADCV
			// command code.
			PublishMessage(CmdCode68xx.ADCV, cellVoltages);
			return ret;
		}

		public bool AutoUpdate() {
			// secDiff is the time since the previous call and drives the FIFO length adaptation
			// below; adding it moves the stamp to now.
			var curTime = DateTime.Now - _autoUpdateTimeStamp;
			var secDiff = curTime.TotalSeconds;
			_autoUpdateTimeStamp += curTime;
			bool ret = true;
			if(_autoUpdateListChanged) 
				ReBuildAutoUpdateList();
			// After a reset, waits for OPCTL to read 0: at most three sleeps and two reads, then
			// OPCTL is written to 0 and the pass continues.
			if(GetDictReset) {
				var trials = 3;
				do {
					Sleep(100);
					trials--;
					if(trials == 0) {
						WriteReg(Regs.OPCTL, 0);
						break;
					}
				} while(ReadReg(Regs.OPCTL) != 0);
			}
			// While the device sleeps, nothing is read and the suspended callback runs. Returning
			// before McpControl(true) keeps the lock/unlock pair balanced.
			if(GetDictSleep) {
				if(AutoUpdateSuspendedAction != null)
					AutoUpdateSuspendedAction();
				return true;
			}
			
			if(AutoUpdateEnableMcp) 
				ret &= McpControl(true);
			// _fifoReads counts down passes that read only FIFO registers. At 0, this pass also
			// reads slow registers and the counter reloads from FifoReadsPerSlowChannel; below 0,
			// there is no countdown. With FifoReadsPerSlowChannel 3, slow registers are read on
			// passes 1, 4, 7 and so on.
			bool allowFifoSelection = true;
			if(_fifoReads < 0)
				allowFifoSelection = false;
			else if(_fifoReads == 0) {
				allowFifoSelection = false;
				_fifoReads = FifoReadsPerSlowChannel;
			}
			int fifoRegCounter = 0;
			bool fastSSHT = false;
			_autoUpdateAdcvSend = false;
			foreach (var lstElem in _autoUpdateList) {
				var regAddr = lstElem.Key;
				var regLen = lstElem.Value;

				if(IsFifoReg(regAddr)) { 
					//FIFOreadMultiple if there are several consecutive fifo regs in the auto-read-list
					//and only do just the first of them, set _fifoReads accordingly in the first of a bunch!
					if(fifoRegCounter == 0 && _fifoReads > 0)
						_fifoReads--;
					fifoRegCounter++;
					// In FastSSHT mode, the first FIFO entry triggers the ADCV/RDCV sequence
					// instead of a FIFO read, and fastSSHT turns later FIFO entries into no-ops.
					// Otherwise, each FIFO entry is read in AutoUpdateDefaultFifoReadBytes chunks.
					if(fastSSHT == false) {
						if(GetDictFastSSHTEnabled) {
							fastSSHT = true;
							if(!_autoUpdateAdcvSend) {
								_autoUpdateAdcvSend = true;
								ret &=  SendAdcvRdcvRt();
							}
						}
						else {
							if(regLen != 1) 
								throw new Exception($"_autoUpdateList[{regAddr}]={regLen}, impossible for FIFO register!!!!");
							foreach (var len in AutoUpdateDefaultFifoReadBytes) 
								ReadRegs(regAddr, len);
						}
					}
					continue;
				}
                
				var grp = (AutoUpdateGroups)regAddr;
				// The CellMonitors marker is handled on every pass, not only slow ones. When the
				// ADCV sent there belongs to FastSSHT mode, it sets fastSSHT so FIFO entries later
				// in the list are skipped.
				if(grp == AutoUpdateGroups.CellMonitors) {
					ret &= AutoUpdateReadCellMonitors();
					if(GetDictFastSSHTEnabled && _autoUpdateAdcvSend) {
						fastSSHT = true;
					}
					continue;
				}
				// Slow registers and the All/AllPage0 markers are read only when FIFO selection is
				// off. The continue inside the switch moves on to the next list entry.
				if (!allowFifoSelection) {
					// ReSharper disable once SwitchStatementMissingSomeCases
					switch (grp) {
						case AutoUpdateGroups.All:
							ret &= ReadAllPages();
							continue;
						case AutoUpdateGroups.AllPage0:
							ret &= ReadWholePage(false);
							continue;
					}
					ReadRegs(regAddr, regLen);
				}
			}
			// If FIFO registers were polled but no countdown is running, one starts at
			// FifoReadsPerSlowChannel - 1, provided that setting is positive.
			if(fifoRegCounter > 0) {
				if(FifoReadsPerSlowChannel > 0 && _fifoReads < 0)
					_fifoReads = FifoReadsPerSlowChannel - 1;
				if(!fastSSHT) {
					//adjust fifo length to reported conversion frequency
					var fifoLen = AutoUpdateDefaultFifoReadSamples;
					// Below 0.782 s, which is 1000 conversions at FastModeConversionTime, the
					// target is the samples converted since the last pass plus 50, and the length
					// moves halfway toward it. Example: secDiff 0.1 gives 127 + 50 = 177, so 100
					// becomes 138 and 300 becomes 238. Growing ignores targets of 1000 or more;
					// slower polling raises a shorter length straight to 1000.
					if (secDiff < 0.782) {
						var fifoLenNew = (int) (secDiff / FastModeConversionTime) + 50;
						if(fifoLenNew > fifoLen && fifoLenNew < 1000) {
							AutoUpdateDefaultFifoReadSamples = (int) (0.5*(fifoLen + fifoLenNew));
						}
						else if(fifoLen > fifoLenNew) {
							AutoUpdateDefaultFifoReadSamples = (int) (0.5*(fifoLen + fifoLenNew));
						}
					}
					else if(fifoLen < 1000) {
						AutoUpdateDefaultFifoReadSamples = 1000;
					}
				}
			}
			// Releases the MCP taken at the start of the pass.
			if(AutoUpdateEnableMcp) 
				ret &= McpControl(false);

			return ret;
		}
		#endregion

		#region convenience methods
		/// <summary>
		/// Without a duration, -1 is passed to Cmd_McpLockRT. The Cmd_ wrappers return only CmdOk,
		/// and the Ret_ wrappers pass the RT result through.
		/// </summary>
		public bool Cmd_McpLock() {
			return Cmd_McpLockRT(-1).CmdOk;
		}
		public bool Cmd_McpLock(double sec) {
			return Cmd_McpLockRT(sec).CmdOk;
		}
		public bool Ret_McpLock() {
			return Ret_McpLockRT();
		}

		public bool Cmd_McpUnLock() {
			return Cmd_McpUnLockRT().CmdOk;
		}
		public bool Ret_McpUnLock() {
			return Ret_McpUnLockRT();
		}
		#endregion

		bool _ADCOpt;
		List<bool> ADDcp68xxList;
		bool _ADDcp68xx;
		List<bool> ADPup68xxList;
		bool _ADPup68xx;
		byte _isoDaisyChainLength68xx;
		bool _obderen2949OnTopOfIsoDaisyChain;
		bool _vregup;
		public byte ADCha68xxMin;
		List<byte> ADCha68xxList;
		byte _ADCha68xx;
		public const byte CmdPecErrorsMin = 1;
		public const byte CmdPecErrorsMax = 5;
		List<byte> CmdPecErrorsList;
		byte _CmdPecErrors;
		byte _forceBytesPerPec;
		public int ADPollBytesMin;
		List<int> ADPollBytesList;
		int _mosiReadNBytesQualifier;
		// ReSharper disable once InconsistentNaming
		// ReSharper disable once MemberCanBePrivate.Local
		const int cmdRegAddrcPECIDBytes = 5;
		public bool WriteForceAddressed;
		/// <summary>
		/// Compared with DateTime.Now in AutoUpdateReadCellMonitors to decide whether a conversion
		/// may still be running, and attached to every published cell voltage.
		/// </summary>
		public DateTime LastAdcvTimestamp;

		// ReSharper disable once InconsistentNaming
		// ReSharper disable once UnusedMember.Local
		const int maxCrcErrorsReport = 5;
		
		public bool Ignore68xxPECErrors;
		public bool PEC68xx10Bit;
		/// <summary>
		/// Seconds per fast-mode conversion. AutoUpdate divides elapsed time by it to size FIFO
		/// reads, so 0.782 s corresponds to 1000 samples.
		/// </summary>
		public const double FastModeConversionTime = 0.782e-3;
		const bool _internalCommandedPageWrite = true;
		public bool DisableSleepCheck;
		const int _FIFOALL = 251;
		Dictionary<int, double> _altAtomLsb;
	}
}
