using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Diagnostics.Contracts;

using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;
using static OBDEREN.Common.Utils.NumericExtensions;

using Mem = OBDEREN.MixedSignalDevices.OBDEREN2947_8_9.Mem2949;

namespace OBDEREN.MixedSignalDevices
{
	public partial class OBDEREN2947_8_9 : DeviceBase, IMemDerivate
	{
		#region Properties
		public CmdCode68xx ADCmdCode
		{
			get
			{
				if (RandADCmds)
				{
					_ADCmdCode = GetNextADCmdCode();
				}
				return _ADCmdCode;
			}
			set { _ADCmdCode = value; }
		}
		public bool IsValidRdCmds(CmdCode68xx cmd)
		{
			return _validRdCmds.Contains(cmd);
		}
		public bool IsValidAdCmds(CmdCode68xx cmd)
		{
			return _validAdCmds.Contains(cmd);
		}
		/// <summary>
		/// Decodes an AD command word; upper 5 bits are the address (0 = broadcast, 0x1F = direct)
		/// </summary>
		public CmdCode68xx GetAdCmd(ushort cmd, out bool broadcast)
		{
			// The upper 5 bits are the address and the lower 11 bits the code. For example, 0xF860
			// gives address 0x1F (direct) and code 0x060.
			int addr = cmd >> 11;
			int code = cmd & 0x7FF;
			if (addr == 0)
				broadcast = true;
			else if (addr == 0x1F)
				broadcast = false;
			else
			{
				// An address other than 0 or 0x1F is not for this device, so None68xx is returned
				// and broadcast is false.
				broadcast = false;
				return CmdCode68xx.None68xx;
			}
			// Each mask clears the option bits of that command, such as mode, channel and flags,
			// so any setting of those options still matches. The order matters where masks
			// overlap: the first match wins.
			if ((code & 0x668) == 0x260)
				return CmdCode68xx.ADCV;
			if ((code & 0x628) == 0x228)
				return CmdCode68xx.ADOW;
			if ((code & 0x66F) == 0x201)
				return CmdCode68xx.ADOL;
			if ((code & 0x678) == 0x460)
				return CmdCode68xx.ADAX;
			if ((code & 0x678) == 0x400)
				return CmdCode68xx.ADAXD;
			if ((code & 0x66F) == 0x46F)
				return CmdCode68xx.ADCVAX;
			if ((code & 0x66F) == 0x467)
				return CmdCode68xx.ADCVSC;
			return CmdCode68xx.None68xx;
		}
		/// <summary>
		/// Decodes an RD command word; upper 5 bits are the address (0 = broadcast, 0x1F = direct)
		/// </summary>
		public CmdCode68xx GetRdCmd(ushort cmd, out bool broadcast)
		{
			int addr = cmd >> 11;
			int code = cmd & 0x7FF;
			if (addr == 0)
				broadcast = true;
			else if (addr == 0x1F)
				broadcast = false;
			else
			{
				broadcast = false;
				return CmdCode68xx.None68xx;
			}
			// The whole 11-bit code is compared as is, so RD commands carry no option bits.
			CmdCode68xx rdCmd = (CmdCode68xx)code;
			if (IsValidRdCmds(rdCmd))
				return rdCmd;
			return CmdCode68xx.None68xx;
		}
		public CmdCode68xx RDCmdCode
		{
			get
			{
				if (RandRDCmdCodes)
				{
					_RDCmdCode = GetNextRDCmdCode();
				}
				return _RDCmdCode;
			}
			set { _RDCmdCode = value; }
		}
		public CmdCode68xx Only68xxCmdCode { get => (RandOnly68xxCmdCodes ? (_Only68xxCmdCode = GetNextOnly68xxCmdCode()) : _Only68xxCmdCode); set => _Only68xxCmdCode = value; }

		public bool ADCOpt { get => _ADCOpt; set => _ADCOpt = value; }

		/// <summary>
		/// Just a value holding the filter setting
		/// </summary>
		public ADCMode68xx ADCmdMode
		{
			get
			{
				if (RandADCmds)
				{
					_ADCmdMode = GetNextADCmdMode();
				}
				return _ADCmdMode;
			}
			set { _ADCmdMode = value; }
		}
		public bool ADDcp68xx
		{
			get
			{
				if (RandADCmds)
				{
					_ADDcp68xx = GetNextADDcp68xx();
				}
				return _ADDcp68xx;
			}
			set { _ADDcp68xx = value; }
		}
		public bool ADPup68xx
		{
			get
			{
				if (RandADCmds)
				{
					_ADPup68xx = GetNextADPup68xx();
				}
				return _ADPup68xx;
			}
			set { _ADPup68xx = value; }
		}
		public byte ADCha68xx
		{
			get
			{
				if (RandADCmds)
				{
					_ADCha68xx = GetNextADCha68xx();
				}
				return _ADCha68xx;
			}
			set { _ADCha68xx = value; }
		}
		/// <summary>
		/// returns a random PecOnCommandErrors
		/// </summary>
		public byte CmdPecErrors
		{
			get
			{
				// Unlike the other properties, this one is randomized on every get, whatever the
				// Rand flags say. The setter's value is overwritten on the next read.
				_CmdPecErrors = GetNextCmdPecErrors();
				return _CmdPecErrors;
			}
			set { _CmdPecErrors = value; }
		}
		public int ADPollBytes
		{
			get
			{
				if (RandADCmds)
				{
					_ADPollBytes = GetNextADPollBytes();
				}
				return _ADPollBytes;
			}
			set { _ADPollBytes = value; }
		}
		#endregion

		#region SettingsHardcode
		/// <summary>
		/// Helper method since the hardcoded data is dependend on data stored in config, which may vary.
		/// </summary>
		public byte[] ReadRDCV(int length, bool adjRegsCtrl)
		{
			// On command failure an empty array is returned instead of throwing, and no reply is
			// dequeued.
			if (!Cmd_RdCmd68xx(length, DeviceAddress, RDCmdCode, adjRegsCtrl, false).CmdOk)
				return new byte[] { };
			return Ret_RdCmd68xx();
		}
		/// <summary>
		/// Helper method since the hardcoded data is dependend on data stored in config, which may vary.
		/// </summary>
		public byte[] ReadRDCV(int length, byte devAddr, bool adjRegsCtrl)
		{
			if (!Cmd_RdCmd68xx(length, devAddr, RDCmdCode, adjRegsCtrl, false).CmdOk)
				return new byte[] { };
			return Ret_RdCmd68xx();
		}

		/// <summary>
		/// High-level method to read e.g. cell voltages from DUT.
		/// called once at the beginning of each test
		/// </summary>
		/// <param name="length">Length argument of RDxx command</param>
		/// <param name="adjRegsCtrl"></param>
		/// <param name="obderen68xxOnly"></param>
		/// <returns>readback data from DUT</returns>
		public byte[] RdCmd68xx(int length, byte devAddr, CmdCode68xx cmd, bool adjRegsCtrl, bool obderen68xxOnly) {
			if (!Cmd_RdCmd68xx(length, devAddr, cmd, adjRegsCtrl, obderen68xxOnly).CmdOk)
				return new byte[] { };
			return Ret_RdCmd68xx();
		}
		/// <summary>
		/// High-level method to read e.g. cell voltages from DUT.
		/// called once at the beginning of each test
		/// </summary>
		/// <param name="length">Length argument of RDxx command</param>
		/// <param name="adjRegsCtrl"></param>
		/// <returns>readback data from DUT</returns>
		public byte[] RdCmd68xx(int length, byte devAddr, CmdCode68xx cmd, bool adjRegsCtrl) {
			if (!Cmd_RdCmd68xx(length, devAddr, cmd, adjRegsCtrl).CmdOk)
				return new byte[] { };
			return Ret_RdCmd68xx();
		}
		/// <summary>
		/// High-level method to read e.g. cell voltages from DUT.
		/// called once at the beginning of each test
		/// </summary>
		/// <param name="length">Length argument of RDxx command</param>
		/// <param name="adjRegsCtrl"></param>
		/// <returns>command result</returns>
		public TaggedObject Cmd_RdCmd68xx(int length, byte devAddr, CmdCode68xx cmd, bool adjRegsCtrl) {
			return Cmd_RdCmd68xx(length, devAddr, cmd, adjRegsCtrl, true);
		}

		public bool WrCmd68xx(byte devAddr, CmdCode68xx cmd, ushort cmdData, bool hasData) {
			return Cmd_WrCmd68xx(devAddr, cmd, cmdData, hasData) && Ret_WrCmd68xx();
		}
		public bool Cmd_WrCmd68xx(byte devAddr, CmdCode68xx cmd, ushort cmdData, bool hasData) {
			byte[] payload = GeneratePayload68xxWrCmd(devAddr, cmd, cmdData, hasData);
			// The payload is stored as the tag so that Ret_WrCmd68xx can compare reply length
			// against sent length.
			_ICom.Cmd_WriteAndRead(payload).Tag = payload;
			return true;
		}

		public bool Ret_WrCmd68xx() {
			byte[] readback = _ICom.Ret_WriteAndRead();
			byte[] expected = (byte[])_ICom.LastDequeuedTag.Tag;
			// see if we got back what we expected
			return readback.Length == expected.Length;
		}

		/// <summary>
		/// obderen68xxOnly should only be used for read acesses between AD and DC command
		/// </summary>
		public TaggedObject Cmd_RdCmd68xx(int length, byte devAddr, CmdCode68xx cmd, bool adjRegsCtrl, bool obderen68xxOnly) {
			// Broadcast is address 0; when adjRegsCtrl is set, a broadcast read re-sends the
			// register 255 write even when RDCV mode is already on, if broadcast read is not
			// enabled yet.
			bool isBrCast = devAddr == 0;
			TaggedObject ret = null;
			RdCmd68xxInfo decodeRdCmd68xxDataFlags = obderen68xxOnly ? RdCmd68xxInfo.Obderen68xxOnly : 0;
			if (adjRegsCtrl) {
				if (!GetDictRdcvMode || (isBrCast && !GetDictBrCastRdEn)) {
					if (obderen68xxOnly)
						throw new Exception("Cmd_RdCmd68xx: obderen68xxOnly together with adjRegsCtrl no possible!");
					decodeRdCmd68xxDataFlags |= RdCmd68xxInfo.RegsCtrlAdjusted;
					// The cached flags are set before the write goes out, so a later call skips
					// the write even if this one failed; on failure the write result is returned
					// and no read is queued.
					GetDictRdcvMode = true; GetDictBrCastRdEn = isBrCast;
					// Only register 255 is written, with its currently cached value.
					var wrCodes = new byte[] { RegDictionary[255] };
					byte bytesPerPec = CalcBytesPerPec(wrCodes.Length, _forceBytesPerPec);
					PayloadSet set = GeneratePayload2949Wr(DeviceAddress, 255, bytesPerPec, wrCodes, false);

					ret = _ICom.Cmd_WriteAndRead(set.rawData);
					// The dictionary is updated from the written value, not from a readback, so
					// the cache matches what was sent.
					SortIntoDictionary(wrCodes, 255, false, false, null);
					if (!ret.CmdOk) {
						return ret;
					}
				}
			}
			var payload = GeneratePayload68xxRdCmd(devAddr, cmd, length, obderen68xxOnly);
			// Address 15 always gets an answer; a broadcast gets one only when broadcast read is
			// enabled and the device is not asleep.
			if (devAddr == 15)
				decodeRdCmd68xxDataFlags |= RdCmd68xxInfo.AnswerExpected;
			else if (isBrCast && GetDictBrCastRdEn && !GetDictSleep)
				decodeRdCmd68xxDataFlags |= RdCmd68xxInfo.AnswerExpected; // OBDEREN RDL corner case
			if (GetDictRdcvMode) decodeRdCmd68xxDataFlags |= RdCmd68xxInfo.RDCVConfBit;
			// The tag holds the length, the payload, the command, the decode flags and the current
			// values of registers 245 and 479. Ret_RdCmd68xx uses these later, so they record the
			// state at the time the command was queued.
			var tag = new ObjectContainer<int, byte[], CmdCode68xx, RdCmd68xxInfo, byte[]>(length, payload, cmd, decodeRdCmd68xxDataFlags, new byte[] { RegDictionary[245], RegDictionary[479] });
			var ret2 = _ICom.Cmd_WriteAndRead(payload); ret2.Tag = tag;
			// When the extra write was queued, it carries the same tag, so either dequeued reply
			// can be matched back to this read.
			if (ret != null) { ret.Tag = tag; }
			return ret2;
		}

		public byte[] GeneratePayload2949Rd(int length) {
			byte bytesPerPec = CalcBytesPerPec(length, _forceBytesPerPec);
			var retP = GeneratePayload2949Rd(DeviceAddress, 0, length, bytesPerPec, false);
			PublishMessage(MsgType.Info, "GeneratePayload2949Rd: Only the payload was generated, no read will be performed!");
			return retP.rawData;
		}

		public byte[] GeneratePayload2949Wr(int length)
		{
			// Writes zero bytes at register address 0. Nothing is sent; the payload is only built.
			return GeneratePayload2949Wr(0, new byte[length], false);
		}
		public byte[] GeneratePayload2949Wr(int regAddr, int length, bool publishData)
		{
			return GeneratePayload2949Wr(regAddr, new byte[length], publishData);
		}
		public byte[] GeneratePayload2949Wr(int regAddr, byte[] bytes, bool publishData)
		{
			byte bytesPerPec = CalcBytesPerPec(bytes.Length, _forceBytesPerPec);
			PayloadSet pl = GeneratePayload2949Wr(DeviceAddress, regAddr, bytesPerPec, bytes, false);
			PublishMessage(MsgType.Info, "GeneratePayload2949Wr: Only the payload was generated, no write will be performed!");
			if (publishData)
			{
				// Only when publishData is set does the cache take the generated write, even
				// though nothing is sent.
				SortIntoDictionary(bytes, regAddr, false, true, pl);
			}
			return pl.rawData;
		}

		CmdCode68xx GetNextADCmdCode() {
			if (ADCmdCodeList == null)
				ADCmdCodeList = new List<CmdCode68xx>(8);
			if (ADCmdCodeList.Count == 0)
				ADCmdCodeList.AddRange(_validAdCmds);
			// Values are drawn without replacement until the pool is empty, then the pool refills.
			// Every valid command therefore comes up once per round, in random order.
			return ADCmdCodeList.RandRemove();
		}
		CmdCode68xx GetNextRDCmdCode()
		{
			if (RDCmdCodeList == null)
				RDCmdCodeList = new List<CmdCode68xx>(14);
			if (RDCmdCodeList.Count == 0)
				RDCmdCodeList.AddRange(_validRdCmds);
			return RDCmdCodeList.RandRemove();
		}
		CmdCode68xx GetNextOnly68xxCmdCode() {
			if (Only68xxCmdCodeList == null)
				Only68xxCmdCodeList = new List<CmdCode68xx>();
			if (Only68xxCmdCodeList.Count == 0)
				Only68xxCmdCodeList.AddRange(Enum.GetValues(typeof(CmdCode68xx)).Cast<CmdCode68xx>().Where(c => (!_validRdCmds.Contains(c) && !_validAdCmds.Contains(c))));
			return Only68xxCmdCodeList.RandRemove();
		}
		ADCMode68xx GetNextADCmdMode()
		{
			if (ADCmdModeList == null)
				ADCmdModeList = new List<ADCMode68xx>(6);
			if (ADCmdModeList.Count == 0)
			{
				ADCmdModeList.Add(ADCMode68xx.Slow422HzMode);
				ADCmdModeList.Add(ADCMode68xx.Filtered26Hz);
				ADCmdModeList.Add(ADCMode68xx.Normal7kHz);
				ADCmdModeList.Add(ADCMode68xx.Fast27kHz);
			}
			return ADCmdModeList.RandRemove();
		}
		bool GetNextADDcp68xx()
		{
			if (ADDcp68xxList == null)
				ADDcp68xxList = new List<bool>(3);
			if (ADDcp68xxList.Count == 0)
			{
				ADDcp68xxList.Add(true);
				ADDcp68xxList.Add(false);
			}
			return ADDcp68xxList.RandRemove();
		}
		bool GetNextADPup68xx()
		{
			if (ADPup68xxList == null)
				ADPup68xxList = new List<bool>(3);
			if (ADPup68xxList.Count == 0)
			{
				ADPup68xxList.Add(true);
				ADPup68xxList.Add(false);
			}
			return ADPup68xxList.RandRemove();
		}
		byte GetNextADCha68xx()
		{
			if (ADCha68xxList == null)
				ADCha68xxList = new List<byte>(ADCha68xxMax - ADCha68xxMin + 2);
			if (ADCha68xxList.Count == 0)
			{
				// The range is inclusive. If ADCha68xxMax is 255, the byte counter wraps and the
				// loop never ends.
				for (byte i = ADCha68xxMin; i <= ADCha68xxMax; i++)
					ADCha68xxList.Add(i);
			}
			return ADCha68xxList.RandRemove();
		}
		byte GetNextCmdPecErrors()
		{
			if (CmdPecErrorsList == null)
				CmdPecErrorsList = new List<byte>(6);
			if (CmdPecErrorsList.Count == 0)
			{
				// Draws a PEC error count from 1 to 5 without replacement.
				for (byte i = 1; i <= 5; i++)
					CmdPecErrorsList.Add(i);
			}
			return CmdPecErrorsList.RandRemove();
		}
		int GetNextADPollBytes()
		{
			if (ADPollBytesList == null)
				ADPollBytesList = new List<int>(ADPollBytesMax - ADPollBytesMin + 2);
			if (ADPollBytesList.Count == 0)
			{
				// The range is inclusive from ADPollBytesMin to ADPollBytesMax.
				for (int i = ADPollBytesMin; i <= ADPollBytesMax; i++)
					ADPollBytesList.Add(i);
			}
			return ADPollBytesList.RandRemove();
		}
		#endregion

		#region Parse2949
		public byte[] GeneratePayload68xxRdCmd(int length, bool obderen68xxOnly) {
			var ret = GeneratePayload68xxRdCmd(DeviceAddress, CmdCode68xx.RDCVA, length, obderen68xxOnly);
			PublishMessage(MsgType.Info, "GeneratePayload68xxRdCmd: Only the payload was generated, no read will be performed!");
			return ret;
		}
		public byte[] Ret_RdCmd68xx() {
			var rawWriteback = _ICom.Ret_WriteAndRead();
			var tag = _ICom.LastDequeuedTag.Tag as ObjectContainer<int, byte[], CmdCode68xx, RdCmd68xxInfo, byte[]>;
			RdCmd68xxInfo flags= tag.Obj2;
			bool decode68xxDataOnly = flags.HasFlag(RdCmd68xxInfo.Obderen68xxOnly);
			if (flags.HasFlag(RdCmd68xxInfo.RegsCtrlAdjusted))
				rawWriteback = _ICom.Ret_WriteAndRead(); //  we have two rawWritebacks and have to query the second one
			bool isUsrNdAnswered = flags.HasFlag(RdCmd68xxInfo.AnswerExpected);
			int length = tag.Tag;
			byte[] ret = DecodePayload68xxRdCmd(rawWriteback, tag.Obj1, isUsrNdAnswered, decode68xxDataOnly, out bool pecErrorShort);
			// Without an expected answer, or with a PEC error, the decoded bytes are returned but
			// not turned into a FastSSHTSet.
			if (!isUsrNdAnswered) {
				PublishMessage(MsgType.Warning, "Dut was not addressed, data won't be processed further!");
				return ret;
			}
			if (pecErrorShort) {
				PublishMessage(MsgType.Error, "CRC error, data won't be processed further!");
				return ret;
			}
			// A FastSSHTSet is built only for valid RD commands sent while RDCV mode was on. A
			// length of 0, or fewer bytes than requested, is reported and nothing is stored.
			if (flags.HasFlag(RdCmd68xxInfo.RDCVConfBit) && _validRdCmds.Contains(tag.Obj1)) {
				if (length == 0) {
					PublishMessage(MsgType.Warning, "No data was requested from DUT, nothing todo!");
				} else if (ret.Length < length) {
					PublishMessage(MsgType.Error, "Did not receive requested number of bytes from DUT! (exp:{0}, got:{1})", length, ret.Length);
				} else {
					// Obj3[0] and Obj3[1] are the values of registers 245 and 479 captured when
					// the command was queued. The timestamp is the last ADCV time when fast SSHT
					// is enabled, otherwise now.
					var SSHT = new FastSSHTSet(ret, (Mem.FACTRL)tag.Obj3[0], (Mem.ADCCONF)tag.Obj3[1], GetDictFastSSHTEnabled ? LastAdcvTimestamp: DateTime.Now);
					FastSSHTList.Add(SSHT);
					PublishMessage(typeof(FastSSHTSet), SSHT);
				}
			}
			return ret;
		}
		#endregion


		#region Old Devices
		/// <summary>
		/// High-level method to read e.g. cell voltages from DUT.
		/// called once at the beginning of each test
		/// </summary>
		/// <param name="length">Length argument of RDxx command</param>
		/// <param name="adjRegsCtrl"></param>
		/// <returns>command result</returns>
		public TaggedObject Cmd_ReadRDCV(int length, byte devAddr, bool adjRegsCtrl){
			return Cmd_RdCmd68xx(length, devAddr, RDCmdCode, adjRegsCtrl, false);
		}

		/// <summary>
		/// High-level method to read e.g. cell voltages from DUT.
		/// called once at the beginning of each test
		/// </summary>
		/// <param name="length">Length argument of RDxx command</param>
		/// <param name="adjRegsCtrl"></param>
		/// <returns>command result</returns>
		public TaggedObject Cmd_ReadRDCV(int length, bool adjRegsCtrl) {
			return Cmd_RdCmd68xx(length, DeviceAddress, RDCmdCode, adjRegsCtrl, false);
		}

		/// <summary>
		/// Wrapping up
		/// </summary>
		/// <returns></returns>
		public byte[] Ret_ReadRDCV() {
			return Ret_RdCmd68xx();
		}

		public byte Ret_ReadReg() {
			return Ret_ReadRegs()[0];
		}
		public byte[] Ret_ReadRegs()
		{
			int total = 0;
			List<byte[]> retArrs = null;
			// The transaction count comes from the first dequeued reply whose TagTag is an int. A
			// count of 1, or no count at all, gives total 0 and returns after the first
			// transaction.
			int numTransactions = -1;
			for (int i = 0; ; i++)
			{
				var rawWriteback = _ICom.Ret_WriteAndRead();
				TaggedObject tag = _ICom.LastDequeuedTag;
				var tag2 = tag.Tag as ObjectContainer<int, int, PayloadSet[], CmdCode68xx, byte>;
				if (tag2 == null)
					throw new Exception("Ret_ReadRegs; Failed to get last tag");
				if (numTransactions < 0 && tag.TagTag is int)
				{
					numTransactions = (int)tag.TagTag;
					total = numTransactions - 1;
				}
				// A transaction with several payload sets has one reply per set. The extra replies
				// are drained here, and only the last one is decoded.
				for (int j = 1; j < tag2.Obj1.Length; j++)
				{
					rawWriteback = _ICom.Ret_WriteAndRead();
					tag = _ICom.LastDequeuedTag;
					if (numTransactions < 0 && tag.TagTag is int)
					{
						numTransactions = (int)tag.TagTag;
						total = numTransactions - 1;
					}
				}
				//write chace
				foreach (PayloadSet pl in tag2.Obj1.Where(p => p.data != null))
				{
					SortIntoDictionary(pl.data, pl.addr, false, false, null);
				}
				//parse response

				int addrRead = tag2.Tag;
				int lengthRead = tag2.Obj0;
				// None68xx means a plain register read; any other command is decoded as a 68xx RD
				// reply, which is always treated as answered.
				var regsRead = tag2.Obj2 == CmdCode68xx.None68xx ? DecodePayload2949(tag2.Obj3, rawWriteback, out var pecErrorShort) : DecodePayload68xxRdCmd(rawWriteback, tag2.Obj2, true, false, out pecErrorShort);
				if (regsRead.Length < lengthRead)
				{
					object obj = Enum.IsDefined(tRegDevice, addrRead) ? Enum.ToObject(tRegDevice, addrRead) : "0x" + addrRead.ToString("X");
					PublishMessage(MsgType.Error, "Couldn't read specified number of bytes starting at " + obj + " expected " + lengthRead + " bytes got " + regsRead.Length + " bytes");
					// A short read stops the loop and returns only this transaction's bytes.
					// Replies of later transactions are dequeued and dropped.
					for (int k = i; k < total; k++)
					{
						_ICom.Ret_WriteAndRead();
						var rest = _ICom.LastDequeuedTag.Tag as ObjectContainer<int, int, PayloadSet[], CmdCode68xx, byte>;
						for (int j = 1; rest != null && j < rest.Obj1.Length; j++)
							_ICom.Ret_WriteAndRead();
					}
					return regsRead;
				}
				if (pecErrorShort)
				{
					PublishMessage(MsgType.Error, "Ret_ReadRegs: Won't sort read data to dictionary due to PEC error!");
				}
				else
				{
					SortIntoDictionary(regsRead, addrRead, true, true, null);
				}
				//parse multiple concatenated answers
				if (total == 0)
					return regsRead;
				if (retArrs == null)
					retArrs = new List<byte[]>(numTransactions);
				retArrs.Add(regsRead);
				if (i == total)
					break;
			}
			//everyting was concatenated again
			return retArrs.SelectMany(x => x).ToArray();
		}

		/// <summary>
		/// Get variable (register/bitfield/bit/atom) by name, e.g. "VOC1", "VOC1.VOC1L_VOC1", "VOC1.VOC1L_VOC1.VOC1L", 
		/// or "CTRL1.CTRL1_reg5.HYST_OV" which will be mapped to the corresponding "CTRL1.CTRL1_reg5.HYST_OV.HYST_OV_reg51" bit
		/// (because Mem.CTRL1.CTRL1_reg5.HYST_OV is an untyped mask)
		/// </summary>
		/// <returns>(regs)data</returns>
		public object ReadRegOrAtom(string name)
		{
			return EnumNameToAddrDlgt(name, ReadRegOrAtom);
		}
		/// <summary>
		/// Reads a register (returns its byte) or a whole atom (returns its physical value).
		/// </summary>
		public object ReadRegOrAtom(int addr)
		{
			addr = AddressAliasLookup(addr);
			if (!Enum.IsDefined(tAtomRegs, addr))
				return ReadReg(addr);
			ReadRegs(addr, GetAtomSize(addr));
			return GetDictPhyValue(addr);
		}
		/// <summary>
		/// Read value from dictionary and publish its set and cleared flags.
		/// </summary>
		public object GetDictRegLoud(string name)
		{
			return EnumNameToAddrDlgt(name, GetDictRegLoud);
		}
		/// <summary>
		/// Read value from dictionary and publish its set and cleared flags, optionally with descriptions.
		/// </summary>
		public object GetDictRegLoud(string name, bool showDescr)
		{
			return EnumNameToAddrDlgt(name, a => GetDictRegLoud(a, showDescr));
		}
		public object GetDictRegLoud(int addr)
		{
			return GetDictRegLoud(addr, false);
		}
		public object[] GetDictRegsLoud(int addr, int length)
		{
			return GetDictRegsLoud(addr, length, false);
		}
		public object[] GetDictRegsLoud(string name, int length)
		{
			return EnumNameToAddrDlgt(name, a => GetDictRegsLoud(a, length));
		}
		public object[] GetDictRegsLoud(string name, int length, bool showDescr)
		{
			return EnumNameToAddrDlgt(name, a => GetDictRegsLoud(a, length, showDescr));
		}
		public object[] GetDictRegsLoud(int addr, int length, bool showDescr)
		{
			var ret = new object[length];
			for (int i = 0; i < length; i++)
			{
				ret[i] = GetDictRegLoud(addr + i, showDescr);
			}
			return ret;
		}
		public object GetDictRegLoud(int addr, bool showDescr)
		{
			byte value = GetDictReg(addr);
			// Registers without a bit mask type are returned as their raw byte and nothing is
			// published.
			if (!(BitMasks.TryGetValue(addr, out Type enumType)))
				return value;
			object ret = null, error=null;
			var enumInstance = Enum.ToObject(tRegDevice, addr);
			NumericExtensions.GetEnumFlagInfo(enumType, value, out ret, out error);
			// For flag registers the return value is the set-flags object, not the raw byte.
			PublishMessage(MsgType.Warning, "{0}:0x{1:X} (set:{2}, clr:{3})", enumInstance, value, ret, error);
			if (showDescr && (BitMasksDescriptions.TryGetValue(enumType, out var dict))) PublishMessage(MsgType.Warning, dict.EnumerableToString());
			if (showDescr && RegDescriptions.TryGetValue(addr, out var descr)) PublishMessage(MsgType.Warning, descr);
			return ret;
		}
		#endregion
		
	} //partial class
}
//OBDEREN2947_8_9.cs
