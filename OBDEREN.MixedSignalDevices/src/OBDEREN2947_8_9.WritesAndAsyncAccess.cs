/*
 * Turns physical values or raw integers into register bytes and writes them to a paged device, and
 * queues device work on a background worker. There are two write paths. When HasCmdRetSupport is
 * set, a Cmd_ method sends a framed write and a matching Ret_ call collects its acknowledgement,
 * so Cmd and Ret calls must stay paired and in order. Otherwise bytes go straight through
 * _ICom.WriteBytes after a page switch. Both paths share the GetDictPage page flag and the
 * register dictionary that SortIntoDictionary updates. The file also rescales atom LSBs and units,
 * wakes and resets the device, reads FIFOs and renders C #define reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OBDEREN.ComInterfaces;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;
using System.Text.RegularExpressions;

namespace OBDEREN.MixedSignalDevices
{
	public partial class OBDEREN2947_8_9 : DeviceBase, IMemDerivate, IAsyncDeviceAccess, IDeviceAccess
	{
		#region Methods

		#region public methods
		#region Low Level Access

		/// <summary>
		/// Resolves the value to bytes with PhyOrRawGetBytes, then writes them at the low byte of
		/// the address. With a page size of 0x100, address 0x1A2 needs the high page and is sent as
		/// byte 0xA2.
		/// </summary>
		public bool WritePhyOrRaw(int addr, object value)
		{
			// In command/response mode the acknowledgement is awaited right away, so the call
			// still behaves synchronously.
			if (HasCmdRetSupport)
				return Cmd_WritePhyOrRaw(addr, value) &&
					Ret_WritePhyOrRaw();

			byte[] bytes = PhyOrRawGetBytes(ref addr, value);
			if (bytes == null)
				return false;

			bool success = true;

			bool needPageSelect = addr >= _pageSize;
			// A page switch is sent only when the cached page differs from the one needed and the
			// address is not a special row. The data write is still attempted if the switch fails,
			// but the result becomes false.
			if (GetDictPage != needPageSelect && !IsSpecialRow(addr))
				success &= WritePageSelect(needPageSelect);

			success &= _ICom.WriteBytes((byte)addr, bytes);

			// The local dictionary is updated only after a successful write, so it mirrors what
			// the device accepted.
			if (success)
				SortIntoDictionary(bytes, addr, false, true);
			else
				PublishMessage(MsgType.Error, "Couldn't write 0x{0:X}", addr);
			return success;
		}
		public bool Ret_WritePhyOrRaw()
		{
			return Ret_WriteRegs();
		}
		/// <summary>
		/// The address is passed by ref so the caller receives it after alias resolution. Atoms
		/// give as many bytes as their format size, plain registers give one byte, and unknown
		/// addresses or values that cannot be converted give null after an error message.
		/// </summary>
		public byte[] PhyOrRawGetBytes(ref int addr, object value)
		{
			addr = AddressAliasLookup(addr);
			byte[] bytes;
			if (Enum.IsDefined(tAtomRegs, addr))
			{
				int iMax;

				bool atomSigned;
				bool clockFactored;
				GetAtomFormatSize(addr, out byte size, out atomSigned, out clockFactored, out bool float24);
				iMax = size;

				long val;
				// A double is taken as a physical value: subtract the offset, divide by the LSB,
				// and divide by the clock factor if flagged. With offset 1, LSB 0.5 and value
				// 10.7, the steps give (10.7-1)/0.5 = 19.4, truncated to raw 19.
				if (value is double fVal)
				{
					if (AtomOffset != null && AtomOffset.TryGetValue(addr, out double fOffset))
						fVal -= fOffset;
					// An alternate LSB takes precedence over the AtomLsb entry when one exists for
					// the address.
					if (_altAtomLsb == null || !_altAtomLsb.TryGetValue(addr, out double fLsb))
						fLsb = AtomLsb[addr];
					fVal /= fLsb;
					if (clockFactored)
						fVal /= ClockFactor;
					// For float24 atoms the shift passed is (3 - size)*8 bits, so 0 for a 3-byte
					// atom and 8 for a 2-byte atom.
					val = float24 ? fVal.IEEEDoubleToBin(f24def, (3 - iMax) * 8) : (long)fVal;
				}
				else
				{
					try
					{
						// Any other type is taken as a raw integer; a failed conversion is
						// reported and yields null.
						val = (long)Convert.ChangeType(value, typeof(Int64));
					}
					catch
					{
						PublishMessage(MsgType.Error, "WriteRAW: Couldn't convert " + value + " to Int64");
						return null;
					}
				}

				bytes = new byte[iMax];
				// The bytes are big-endian, most significant byte first. For raw 0x012345 and size
				// 3 this gives {0x01, 0x23, 0x45}. Higher bits beyond the size are dropped, and
				// negatives come out as two's complement.
				for (int i = iMax - 1; i >= 0; i--)
				{
					bytes[i] = (byte)val;
					val >>= 8;
				}
				Enum.ToObject(tAtomRegs, addr);
			}
			else if (RegDictionary.ContainsKey(addr))
			{
				bytes = new byte[1];

				try
				{
					// Values outside 0..255, e.g. 300, make Convert throw, so the method returns
					// null instead of wrapping.
					bytes[0] = (byte)Convert.ChangeType(value, typeof(Byte));
				}
				catch
				{
					PublishMessage(MsgType.Error, "WriteRAW: Couldn't convert " + value + " to byte");
					return null;
				}
				Enum.ToObject(tRegDevice, addr);
			}
			else
			{
				PublishMessage(MsgType.Error, "WriteRAW: Unknown register 0x{0:X}", addr);
				return null;
			}

			return bytes;
		}

		#region Cmd_Ret (Command & Response) based read write operations

		/// <summary>
		/// Only sends the frame; the caller must follow with Ret_WritePhyOrRaw to consume the
		/// acknowledgement.
		/// </summary>
		public bool Cmd_WritePhyOrRaw(int addr, object value)
		{
			byte[] bytes = PhyOrRawGetBytes(ref addr, value);

			return bytes != null && Cmd_WriteRegs(addr, bytes).CmdOk;
		}

		#region Low-Level

		public bool WriteRegs(string name, byte[] bytes)
		{
			return EnumNameToAddrDlgt(name, addr => WriteRegs(addr, bytes));
		}

		/// <summary>
		/// In the direct path the block must hold 1 to _pageSize bytes and stay in one page. With a
		/// page size of 0x100, writing 3 bytes at 0xFE ends at 0x100 and is rejected.
		/// </summary>
		public bool WriteRegs(int addr, byte[] bytes)
		{
			bool isAddressHigh = addr >= _pageSize;
			if (HasCmdRetSupport)
			{
				// In command mode Cmd_WriteRegs makes its own page-wrap check, and the ack is
				// awaited immediately.
				if (Cmd_WriteRegs(addr, bytes).CmdOk)
					return Ret_WriteRegs();

				PublishMessage(MsgType.Error, "WriteRegs: Couldn't write to 0x" + addr.ToString("X"));
				return false;
			}
			addr = AddressAliasLookup(addr);
			if (bytes.Length > _pageSize)
			{
				PublishMessage(MsgType.Error, "WriteRegs: Can't write more than one page");
				return false;
			}
			if (bytes.Length == 0)
			{
				PublishMessage(MsgType.Error, "WriteRegs: can't write less than one byte!");
				return false;
			}
			int endAddr = addr + bytes.Length - 1;
			if (isAddressHigh != endAddr >= _pageSize)
			{
				PublishMessage(MsgType.Error, "WriteRegs: Can't write over page boundaries");
				return false;
			}

			bool success = true;
			if (GetDictPage != isAddressHigh && !IsSpecialRow(addr))
				success &= WritePageSelect(isAddressHigh);

			success &= _ICom.WriteBytes((byte)addr, bytes);

			if (success)
				SortIntoDictionary(bytes, addr, false, true);
			else
				PublishMessage(MsgType.Error, "WriteRegs: Couldn't write to 0x" + addr.ToString("X"));
			return success;
		}

		#endregion

		public TaggedObject Cmd_WriteReg(Regs rName, byte value)
		{
			return Cmd_WriteRegs((int)rName, new byte[] { value });
		}
		public TaggedObject Cmd_WriteReg(int addr, byte value)
		{
			return Cmd_WriteRegs(addr, new byte[] { value });
		}
		public TaggedObject Cmd_WriteReg(string name, byte value)
		{
			return EnumNameToAddrDlgt<TaggedObject>(name, addr => Cmd_WriteRegs(addr, new byte[] { value }));
		}
		public TaggedObject Cmd_WriteRegs(string name, byte[] bytes)
		{
			return EnumNameToAddrDlgt<TaggedObject>(name, addr => Cmd_WriteRegs(addr, bytes));
		}
		/// <summary>
		/// Builds and sends one write frame without waiting for its ack. It rejects a range whose
		/// first and last byte lie in different pages, and switches the page first when needed.
		/// </summary>
		public TaggedObject Cmd_WriteRegs(int addr, byte[] bytes)
		{
			int lastAddr = addr + bytes.Length - 1;

			bool isAddressHigh = addr >= _pageSize;
			bool isBeyondHigh = lastAddr >= _pageSize;
			if (isAddressHigh != isBeyondHigh)
			{
				PublishMessage(MsgType.Error, "Cmd_WriteRegs: Page wraparound!");
				return new FalseTaggedObject();
			}

			if (AddressAliases.TryGetValue(addr, out int aliasAddr))
				addr = aliasAddr;

			// The page switch rewrites REGS_CTRL from its cached dictionary value, with PEC error
			// insertion turned off for that frame. The previous setting is restored afterwards.
			if (GetDictPage != isAddressHigh && !IsSpecialRow(addr))
			{
				bool oldVal = InsertPECErrors;
				InsertPECErrors = false;

				GetDictPage = isAddressHigh;

				((ObjectContainer<int, byte[], bool, byte>)Cmd_WriteReg(Regs.REGS_CTRL, RegDictionary[(int)Regs.REGS_CTRL]).Tag).Obj1 = true;

				InsertPECErrors = oldVal;
			}

			// The frame address is the in-page offset plus the page bit from the current page
			// flag.
			addr &= _pageMask;

			if (GetDictPage)
				addr |= _pageSize;

			byte forceBpp = CalcBytesPerPec(bytes.Length, _forceBytesPerPec);
			PayloadSet pD = GeneratePayload2949Wr(DeviceAddress, addr, forceBpp, bytes, InsertPECErrors);
			TaggedObject result = _ICom.Cmd_WriteAndRead(pD.rawData);
			// The result's tag records address, bytes, no extra ack, and bytes per PEC for
			// Ret_WriteRegs. The dictionary is updated at send time, before any acknowledgement.
			result.Tag = new ObjectContainer<int, byte[], bool, byte>(addr, bytes, false, forceBpp);
			SortIntoDictionary(bytes, addr, false, true, pD);
			return result;
		}

		public bool Ret_WriteReg()
		{
			return Ret_WriteRegs();
		}
		/// <summary>
		/// Dequeues one response, plus a second one when the dequeued tag marks a page switch.
		/// Returns true on every path shown; with Verbose set it also logs the byte count and
		/// address.
		/// </summary>
		public bool Ret_WriteRegs()
		{
			_ICom.Ret_WriteAndRead();

			ObjectContainer<int, byte[], bool, byte> oc =
				(ObjectContainer<int, byte[], bool, byte>)_ICom.LastDequeuedTag.Tag;

			if (oc.Obj1)
				_ICom.Ret_WriteAndRead(); // Ingore acknowledgement of paging register;

			if (!_ICom.Verbose)
				return true;

			int addr = oc.Tag;
			byte[] bytes = oc.Obj0;

			PublishMessage(MsgType.Debug, "Ret_WriteRegs: Received ack for write of {0} bytes starting at address 0x{1:X}", bytes.Length, addr);
			return true;
		}

		#endregion
		#endregion

		/// <summary>
		/// AtomFormatSize packs one byte per atom: bit 7 signed, bit 6 clock-factored, bit 5
		/// float24, and bits 0-4 the byte count. For example, 0x83 means a signed 3-byte atom.
		/// </summary>
		public byte GetAtomSize(int addr)
		{
			return (byte)(AtomFormatSize[addr] & 0x1F);
		}
		public bool GetAtomSigned(int addr)
		{
			return (AtomFormatSize[addr] & 0x80) != 0;
		}
		public bool GetAtomClockFactored(int addr)
		{
			// Unlike its siblings, this returns false for an address with no format entry.
			return AtomFormatSize.TryGetValue(addr, out byte size) && (size & 0x40) != 0;
		}
		public bool GetAtomIsFloat24(int addr)
		{
			return (AtomFormatSize[addr] & 0x20) != 0;
		}
		public void GetAtomFormatSize(int addr, out byte size, out bool signed, out bool clockFactored, out bool float24)
		{
			size = AtomFormatSize[addr];
			signed = (size & 0x80) != 0;
			clockFactored = (size & 0x40) != 0;
			float24 = (size & 0x20) != 0;

			// Float24 atoms are never reported as signed, whatever bit 7 holds.
			if (float24)
				signed = false;

			size = (byte)(size & 0x1F);
		}

		public double GetDictPhyValue(string name)
		{
			return GetDictPhyValue(name, false);
		}
		public double GetDictPhyValue(string name, bool publish)
		{
			return EnumNameToAddrDlgt(name, addr => GetDictPhyValue(addr, publish));
		}

		/// <summary>
		/// Changes all units with SI-prefixes as first unit character to the units without prefix
		/// and appropriately changes the LSBs.
		/// </summary>
		public void NormalizePhysicalUnits()
		{
			// Goes by index through the unit map. Only the prefixes n, u, m and k are stripped,
			// and the LSB and any offset are scaled to match. For example, "mV" with LSB 0.5
			// becomes "V" with LSB 0.0005. A unit already without a prefix is left as is on a
			// later call.
			for (int i = 0; i < AtomUnit.Count; i++)
			{
				string unit = AtomUnit.Values.ElementAt(i);
				if (unit.IsNullOrEmpty())
					continue;

				int addr = AtomUnit.Keys.ElementAt(i);
				char firstUnitChar = unit[0];
				double lsbMul;
				switch (firstUnitChar)
				{
					case 'l': continue;
					case 'n': lsbMul = 1e-9; break;
					case 'u': lsbMul = 1e-6; break;
					case 'm': lsbMul = 1e-3; break;
					case 'k': lsbMul = 1e3; break;
					default: continue;
				}
				AtomUnit[addr] = unit.Substring(1);
				AtomLsb[addr] *= lsbMul;
				if (AtomOffset != null && AtomOffset.TryGetValue(addr, out double offset))
					AtomOffset[addr] = offset * lsbMul;
			}
		}

		/// <summary>
		/// For every atom whose name starts with SLOT1 or SLOT2, sets an alternate LSB: the TEMP
		/// counterpart's non-alternate LSB when the NTC flag is set, otherwise the atom's own. It
		/// also updates the unit. Each slot group is touched only when its base atom's unit differs
		/// from the wanted one.
		/// </summary>
		public void SetSlotLSBunit(OBDEREN2947_8_9.Mem2949.ADCCONF cfg)
		{
			string tempunit = AtomUnit[0xA2];
			string voltunit = AtomUnit[0xAA];
			var ntc1 = cfg.HasFlag(Mem2949.ADCCONF.NTC1);
			var ntc2 = cfg.HasFlag(Mem2949.ADCCONF.NTC2);

			string newUnitSlot1 = ntc1 ? tempunit : voltunit;
			string newUnitSlot2 = ntc2 ? tempunit : voltunit;

			if (AtomUnit[(int)Mem2949.AtomRegs.SLOT1] != newUnitSlot1)
				foreach (string regName in Enum.GetNames(tAtomRegs).Where(reg => Regex.IsMatch(reg, @"^\s*SLOT1\w*$")))
				{
					double newLsb = ntc1 ? GetPhyLsb(regName.Replace("SLOT1", "TEMP"), false) : GetPhyLsb(regName, false);
					int addr = EnumNameToAddr(regName);
					SetPhyLsb(addr, newLsb, true);
					AtomUnit[addr] = newUnitSlot1;
				}

			if (AtomUnit[(int)Mem2949.AtomRegs.SLOT2] != newUnitSlot2)
				foreach (string regName in Enum.GetNames(tAtomRegs).Where(reg => Regex.IsMatch(reg, @"^\s*SLOT2\w*$")))
				{
					double newLsb = ntc2 ? GetPhyLsb(regName.Replace("SLOT2", "TEMP"), false) : GetPhyLsb(regName, false);
					int addr = EnumNameToAddr(regName);
					SetPhyLsb(addr, newLsb, true);
					AtomUnit[addr] = newUnitSlot2;
				}
		}
		public void SetPowerLSBunit(OBDEREN2947_8_9.Mem2949.ADCCONF cfg)
		{
			bool pow1vs = cfg.HasFlag(Mem2949.ADCCONF.P1ASV);
			bool pow2vs = cfg.HasFlag(Mem2949.ADCCONF.P2ASV);

			string unit1 = pow1vs ? "V" : "W";
			string unit2 = pow2vs ? "V" : "W";

			if (AtomUnit[(int)Mem2949.AtomRegs.P1] != unit1)
				foreach (string regName in Enum.GetNames(tAtomRegs).Where(reg => Regex.IsMatch(reg, @"^\s*P1\w*$")))
				{
					int addr = EnumNameToAddr(regName);
					// In voltage mode a power atom takes its SLOT counterpart's LSB divided by 8
					// if it is wider than 2 bytes, else by 2. A SLOT1 LSB of 1e-4 gives 1.25e-5
					// for a 3-byte P1 atom.
					double sizeFactor = GetAtomSize(addr) > 2 ? 8 : 2;
					double newLsb = pow1vs ? GetPhyLsb(regName.Replace("P1", "SLOT1"), false) / sizeFactor : GetPhyLsb(regName, false);
					SetPhyLsb(addr, newLsb, true);
					AtomUnit[addr] = unit1;
				}
			if (AtomUnit[(int)Mem2949.AtomRegs.P2] != unit2)
				foreach (string regName in Enum.GetNames(tAtomRegs).Where(reg => Regex.IsMatch(reg, @"^\s*P2\w*$")))
				{
					int addr = EnumNameToAddr(regName);
					double sizeFactor = GetAtomSize(addr) > 2 ? 8 : 2;
					double newLsb = pow2vs ? GetPhyLsb(regName.Replace("P2", "SLOT2"), false) / sizeFactor : GetPhyLsb(regName, false);
					SetPhyLsb(addr, newLsb, true);
					AtomUnit[addr] = unit2;
				}
		}

		/// <summary>
		/// Changes the LSBs of the device with regard to the newly applied sense resistor.
		/// Note: The changes are only applied in this application and NOT onto the device itself!
		/// </summary>
		public void SetRsnsSingleShunt(double rsns)
		{
			SetRsnsSingleShunt(rsns, true);
		}
		/// <summary>
		/// Changes the LSBs of the device with regard to the newly applied sense resistor.
		/// Note: The changes are only applied in this application and NOT onto the device itself!
		/// </summary>
		public void SetRsnsSingleShunt(double rsns, bool alt)
		{
			PublishMessage(MsgType.Info, "Set new nominal sense resistor {0:G5}", rsns);
			// The scale factor is 1/rsns for the OBDEREN2949 derivate, otherwise the nominal
			// resistor divided by rsns. With a nominal of 0.001 and rsns 0.002, every matched LSB
			// is halved.
			double relativ = Derivate == Derivates.OBDEREN2949 ? 1 / rsns : OBDEREN2947NominalSenseResistor / rsns;
			IEnumerable<string> matchingLsbNames = Derivate == Derivates.OBDEREN2949
				? Enum.GetNames(tAtomRegs).Where(reg => Regex.IsMatch(reg, @"^\s*[IECP](AVG)?\d\w*$"))
				: Enum.GetNames(tAtomRegs).Where(reg => Regex.IsMatch(reg, @"^\s*(I\w*|P\w*|C\w*|E\w*|)$"));

			IEnumerable<string> matchingFIFOIs = Enum.GetNames(tSpecialRegs).Where(reg => Regex.IsMatch(reg, @"^FIFOI\d$"));

			// Changing LSBs of accumulators
			foreach (string regName in matchingLsbNames.Concat(matchingFIFOIs))
			{
				int addr = EnumNameToAddr(regName);
				// Scales from the non-alternate LSB, then reads the LSB back. A relative
				// difference above 1e-5 throws.
				double newLsb = GetPhyLsb(addr, false) * relativ;
				SetPhyLsb(addr, newLsb, alt);
				if (Math.Abs(GetPhyLsb(addr) - newLsb) / newLsb > 1e-5)
					throw new Exception("LSB ERROR");

				// Since the quantities are now referred to current, "V²" becomes "W" and any
				// remaining "V" becomes "A".
				string unit = AtomUnit[addr].Replace("V²", "W");
				unit = unit.Replace("V", "A");
				AtomUnit[addr] = unit;
			}
		}

		#region Async Communicator Access

		/// <summary>
		/// Returns true once the check is queued, not when the device is awake; it returns false
		/// only when there is no worker.
		/// </summary>
		public bool AsyncChkSleepWakeUp()
		{
			if (BackgrWorker == null)
				return false;

			BackgrWorker.EnqueueRun(() =>
			{
				ChkSleepWakeUp();
				return true;
			});
			return true;
		}

		public void ChkSleepWakeUp()
		{
			// Nothing happens unless the cached sleep flag is set and the check is enabled.
			if (DisableSleepCheck || !GetDictSleep)
				return;

			if (IsMunduinoBinIF)
			{
				((ComMunduinoBinIF)_ICom).WakeUp();
				WriteReg(Regs.REGS_CTRL, GetDictRegDefault((int)Regs.REGS_CTRL));
				ReadReg(Regs.OPCTL);
				ReadReg(Regs.REGS_CTRL);
				return;
			}
			else if (HasCmdRetSupport)
			{
				// Sends wake frames with a pause, then collects one Ret for each of the two Cmd
				// writes before the REGS_CTRL restore.
				Cmd_WriteRegs(0xF7, new byte[1]);
				_ICom.TSleep(.12);

				Cmd_WriteReg(Regs.WAKEUP_ACK, 0);
				Ret_WriteRegs();

				Ret_WriteReg();

				Cmd_WriteReg(Regs.REGS_CTRL, GetDictRegDefault((int)Regs.REGS_CTRL));
				Ret_WriteReg();
			}
			else
			{
				// Without command support the wake sequence is repeated, with a 10-unit pause,
				// until 500 ms have passed.
				var endTime = DateTime.Now + TimeSpan.FromMilliseconds(500);
				do
				{
					WriteRegs(0xF7, new byte[9]);
					WriteReg(Regs.WAKEUP_ACK, 0);
					WriteReg(Regs.REGS_CTRL, GetDictRegDefault((int)Regs.REGS_CTRL));

					Sleep(10);

					WriteRegs(0xF7, new byte[9]);
					WriteReg(Regs.WAKEUP_ACK, 0);
					WriteReg(Regs.REGS_CTRL, GetDictRegDefault((int)Regs.REGS_CTRL));
				} while (DateTime.Now < endTime);
			}

			// Re-reads the page select and OPCTL so the cached state matches the device. The
			// Munduino path returns before this and reads OPCTL and REGS_CTRL itself.
			ReadPageSelect();
			ReadReg(Regs.OPCTL);
		}

		/// <summary>
		/// These wrappers return true once the job is queued. The outcome of the read or write is
		/// not reported to the caller.
		/// </summary>
		public bool AsyncDeviceReader(int addr)
		{
			if (BackgrWorker == null)
				return false;

			BackgrWorker.EnqueueRun(() =>
			{
				ChkSleepWakeUp();
				ReadRegOrAtom(addr);
				return true;
			});
			return true;
		}
		public bool AsyncDeviceWriter(int addr, object data)
		{
			if (BackgrWorker == null)
				return false;

			BackgrWorker.EnqueueRun(() =>
			{
				ChkSleepWakeUp();
				return WritePhyOrRaw(addr, data);
			});
			return true;
		}

		public bool AsyncDeviceWriteBytes(int addr, byte[] data)
		{
			if (BackgrWorker == null)
				return false;

			BackgrWorker.EnqueueRun(() =>
			{
				ChkSleepWakeUp();
				return WriteRegs(addr, data);
			});
			return true;
		}

		#endregion
		#endregion

		#region internal & protected methods

		public double GetDictPhyValue(int addr)
		{
			return GetDictPhyValue(addr, false);
		}
		/// <summary>
		/// Works as the inverse of PhyOrRawGetBytes: raw dictionary value times LSB, times the
		/// clock factor if flagged, plus offset. Raw 20 with LSB 0.5 and offset 1 gives 11. A
		/// non-atom address logs an error and returns 0, the same as a real zero reading.
		/// </summary>
		public double GetDictPhyValue(int addr, bool publish)
		{
			addr = AddressAliasLookup(addr);
			if (Enum.IsDefined(tAtomRegs, addr))
			{
				bool float24;
				bool atomSigned;
				bool clockFactored;
				GetAtomFormatSize(addr, out byte iMax, out atomSigned, out clockFactored, out float24);

				long value = GetValue(addr, iMax, atomSigned);

				double atomLsb;
				if (_altAtomLsb == null || !_altAtomLsb.TryGetValue(addr, out atomLsb))
					atomLsb = AtomLsb[addr];
				double val;
				if (float24)
					val = value.IEEEBinToDouble(f24def, (3 - iMax) * 8) * atomLsb;
				else
					val = value * atomLsb;

				if (clockFactored)
					val *= ClockFactor;

				if (AtomOffset != null && AtomOffset.TryGetValue(addr, out double atomOffset))
					val += atomOffset;

				// Publishing sends the value keyed by the atom's enum member.
				if (publish)
				{
					var tAddress = Enum.ToObject(tAtomRegs, addr);
					PublishMessage(tAddress, val);
				}
				return val;
			}
			PublishMessage(MsgType.Error,
				"GetDictPhyValue: Address (0x" + addr.ToString("X3") +
				") isn't an atom and thus has no physical value.");
			return 0;
		}

		public double GetPhyLsb(string name)
		{
			return EnumNameToAddrDlgt<double>(name, GetPhyLsb);
		}
		public double GetPhyLsb(string name, bool alt)
		{
			return EnumNameToAddrDlgt(name, a => GetPhyLsb(a, alt));
		}
		#endregion
		#region Internal asynchroneous Access

		public bool AsyncAra()
		{
			if (BackgrWorker == null)
				return false;

			BackgrWorker.EnqueueRun(() =>
			{
				// Alert-response polling runs on the worker so it stays ordered with the other
				// queued device access.
				Communicator.PollAlertResponse();
				return true;
			});
			return true;
		}

		public bool AsyncAdcv()
		{
			if (BackgrWorker == null)
				return false;

			BackgrWorker.EnqueueRun(() =>
			{
				byte[] value = SendAdcv();
				return value != null && !(value.Length < 0);
			});
			return true;
		}

		public bool AsyncRdcv()
		{
			if (BackgrWorker == null)
				return false;

			BackgrWorker.EnqueueRun(() =>
			{
				ReadRDCVHs(true);
				return true;
			});
			return true;
		}

		public bool AsyncAdcvRdcv()
		{
			if (BackgrWorker == null)
				return false;

			BackgrWorker.EnqueueRun(() =>
			{
				// The pause between starting the conversion and reading the results keeps them
				// apart in time on the worker.
				SendAdcv();
				Sleep(2d);

				ReadRDCVHs(true);

				return true;
			});
			return true;
		}

		/// <summary>
		/// Without a worker the reset is silently skipped, since this overload returns nothing.
		/// </summary>
		public void AsyncReset()
		{
			if (BackgrWorker == null)
				return;
			BackgrWorker.EnqueueRun(() =>
			{
				Reset();
				return true;
			});
		}

		#endregion
		#region Internal and non-asynchroneous Access

		public void Reset()
		{
			// The OPCTL and RST_UNLCK writes run in a fixed order with pauses between them. The
			// sleep flag is cleared before the last OPCTL write, and ObjectInit then rebuilds
			// local state.
			WriteReg(Regs.OPCTL, 0);
			Sleep(105);
			WriteReg(Regs.RST_UNLCK, 85);
			Sleep(25);
			WriteReg(Regs.OPCTL, 1);
			Sleep(25);
			GetDictSleep = false;
			WriteReg(Regs.OPCTL, 128);

			ObjectInit();
			Sleep(5);
		}

		/// <summary>
		/// Collects the FIFO addresses of enabled fast channels in the order I1, I2, BAT, AUX.
		/// Returns false if none are enabled; otherwise every FIFO is read even after one fails.
		/// </summary>
		public bool ReadFifos(int samples)
		{
			bool bat = GetDictFastBATEnabled;
			bool i1 = GetDictFastI1Enabled;
			bool i2 = GetDictFastI2Enabled;
			bool aux = GetDictFastAuxEnabled;

			List<int> compiled = new List<int>(4);
			if (i1) compiled.Add(0xF7);
			if (i2) compiled.Add(0xF8);
			if (bat) compiled.Add(0xF9);
			if (aux) compiled.Add(0xFA);

			if (compiled.Count == 0)
				return false;

			bool result = true;
			foreach (int addr in compiled)
				result &= ReadFifos(addr, samples);
			return result;
		}

		/// <summary>
		/// Temporarily turns off auto-publishing, sets the sample count and forces 16 bytes per
		/// PEC. All three are restored before the result is evaluated. On _FIFOALL the count is
		/// multiplied by 4, so 10 samples request 40.
		/// </summary>
		public bool ReadFifos(int addr, int samples)
		{
			bool oldValAutoPub = AutoPublishFifoSamples;
			AutoPublishFifoSamples = false;

			int oldVal = AutoUpdateDefaultFifoReadSamples;

			byte oldFpBpp = _forceBytesPerPec;
			_forceBytesPerPec = 16;

			if (addr == _FIFOALL)
				AutoUpdateDefaultFifoReadSamples = samples * 4;
			else
				AutoUpdateDefaultFifoReadSamples = samples;
			bool readSuccess = true;
			// Reads each length listed by AutoUpdateDefaultFifoReadBytes, evaluated after the
			// sample count was set. A short or null read marks failure.
			foreach (int fifoLength in AutoUpdateDefaultFifoReadBytes)
			{
				byte[] readFifo = ReadRegs(addr, fifoLength);
				readSuccess &= readFifo != null && readFifo.Length == fifoLength;
			}

			AutoUpdateDefaultFifoReadSamples = oldVal;
			AutoPublishFifoSamples = oldValAutoPub;

			_forceBytesPerPec = oldFpBpp;

			if (!readSuccess)
				return false;
			if (!FifoRegs.TryGetValue(addr, out FifoBuffer fb))
				return true;
			// The buffer is published once, after all chunks, and only if new bytes arrived.
			if (fb.NewBytesCount > 0)
				PublishDictFifo(addr);
			return true;
		}

		public bool AsyncReadFifos(int addr, int samples)
		{
			// Non-FIFO addresses are rejected before anything is queued.
			if (BackgrWorker == null || !IsFifoReg(addr))
				return false;

			BackgrWorker.EnqueueRun(() =>
			{
				ReadFifos(addr, samples);
				return true;
			});
			return true;
		}

		public bool AsyncReadFifos(int samples)
		{
			if (BackgrWorker == null)
				return false;

			BackgrWorker.EnqueueRun(() =>
			{
				ReadFifos(samples);
				return true;
			});
			return true;
		}

		#region Report Registers

		/// <summary>
		/// Renders a C header with one #define per device register, filtered by report type and
		/// prefixed with the derivate name plus an optional variant. An address above 255 is
		/// labelled page 1.
		/// </summary>
		public string ReportRegisters(RegReportType repType, bool addDescription)
		{
			var name = Derivate.ToString();
			if (!String.IsNullOrWhiteSpace(DeviceVariant))
				name += "_" + DeviceVariant;

			StringBuilder report = new StringBuilder();
			var allRegs = Enum.GetValues(tRegDevice);
			report.AppendLine("/////////////////////////////////////////////////////////");

			switch (repType)
			{
				case RegReportType.All: report.AppendLine("// Definitions of all available registers.             //"); break;
				case RegReportType.RegistersOnly:
					report.AppendLine("// Definitions of available registers without those    //");
					report.AppendLine("// that are part of multiple byte values               //");
					report.AppendLine("// (e.g. accumulators).                                //");
					break;
				case RegReportType.AtomsOnly:
					report.AppendLine("// Definitions of all available multiple byte values   //");
					report.AppendLine("// (e.g. accumulators).                                //");
					break;
				case RegReportType.AtomSubRegistersOnly:
					report.AppendLine("// Definitions of all byte addresses of all multiple   //");
					report.AppendLine("// byte values (e.g. accumulators).                    //");
					break;
			}
			report.AppendLine("//                                                     //");
			report.AppendLine("// Note: The address constants are 9 bit values where  //");
			report.AppendLine("// the lower 8 bit define the address and the 9th bit  //");
			report.AppendLine("// defines the page!                                   //");
			report.AppendLine("/////////////////////////////////////////////////////////");

			foreach (int address in allRegs)
			{
				// Only registers
				if (repType == RegReportType.RegistersOnly && IsPartOfAtom(address))
					continue;

				// Only atoms
				if (repType == RegReportType.AtomsOnly && !AtomRegs.Contains(address))
					continue;

				// Only atom registers
				if (repType == RegReportType.AtomSubRegistersOnly && !IsPartOfAtom(address))
					continue;

				object regName = repType == RegReportType.AtomsOnly ? Enum.ToObject(tAtomRegs, address) : Enum.ToObject(tRegDevice, address);
				string regVal = repType == RegReportType.AtomsOnly ? "VAL" : "REG";

				string regDescValue;
				// The non-short-circuit & still runs the lookup, but the description is empty
				// unless descriptions are wanted.
				string regDesc = (RegDescriptions.TryGetValue(address, out regDescValue) & addDescription)
					? regDescValue
					: "";
				regDesc = regDesc.ToMultiLineComment("//", true);

				// Without a description, the page note starts its own "// (" line; otherwise it
				// follows the description after " (".
				report.AppendFormat("{1}{2}register on page {3}){0}", Environment.NewLine, regDesc, string.IsNullOrWhiteSpace(regDesc) ? Environment.NewLine + "// (" : " (", address > 255 ? "1" : "0");
				report.AppendFormat("#define {4}_{1}_{2} 0x{3:X3}{0}", Environment.NewLine, regVal, regName, address, name);
			}
			report.AppendLine();

			return report.ToString();
		}
		/// <summary>
		/// Emits a heading for each bit-mask enum and one #define per member. Each member is
		/// unboxed as byte, so these enums need a byte underlying type.
		/// </summary>
		public string ReportBitMasks(bool addDescription)
		{
			StringBuilder sb = new StringBuilder();
			var name = Derivate.ToString();
			if (!String.IsNullOrWhiteSpace(DeviceVariant))
				name += "_" + DeviceVariant;

			sb.AppendLine("/////////////////////////////////////////////////////////");
			sb.AppendLine("// Definition of all bit masks.                        //");
			sb.AppendLine("/////////////////////////////////////////////////////////");

			foreach (KeyValuePair<int, Type> bmType in BitMasks)
			{
				string[] bmDescriptions;
				var bitMaskDescriptions = BitMasksDescriptions.TryGetValue(bmType.Value, out bmDescriptions)
					? bmDescriptions
					: new string[0];

				var bitMaskNames = Enum.GetValues(bmType.Value);

				sb.AppendLine();
				sb.AppendFormat("// {1} bit masks{0}", Environment.NewLine, bmType.Value.Name);

				foreach (object bitMaskName in bitMaskNames)
				{
					byte val = (byte)bitMaskName;
					if (addDescription)
					{
						// The description is picked by the bit index from Log2 of the mask value.
						// A mask of 0x10 uses entry 4, and an index past the array gives an empty
						// comment.
						byte bit = val.Log2();
						string comment = (bit < bitMaskDescriptions.Length ? bitMaskDescriptions[bit] : string.Empty).ToMultiLineComment("//", false);
						sb.Append(comment);
					}

					sb.AppendFormat("#define {4}_BM_{1}_{2} 0x{3:X}{0}", Environment.NewLine, bmType.Value.Name, bitMaskName, val, name);
				}
			}
			sb.AppendLine();

			return sb.ToString();
		}
		#endregion
		#endregion
		#endregion
	}
}
