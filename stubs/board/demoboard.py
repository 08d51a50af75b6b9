#!/usr/bin/env python3
"""Stand-in for the USB demo board (a Linduino-type board carrying an OBDEREN2947 or OBDEREN2949).

This is a stand-in, not the device: it serves a pseudo terminal linked as /dev/ttyUSB<n> and answers
the board's wire protocols (DC590 ASCII, Munduino ASCII, Munduino binary) from a plain register
memory, so the program's own serial classes run unchanged. With --fpga a second port answers the
lab-bench FPGA word protocol from plain memory. Nothing is measured or simulated: every value comes
from the regs file or from what the program writes. See README.md for the file format.
"""

import argparse
import collections
import ctypes
import errno
import os
import select
import signal
import struct
import sys
import termios
import threading
import time
import traceback
import tty

HERE = os.path.dirname(os.path.abspath(__file__))

CHIPS = {
    # chip: (board ID line fields, has FIFO, SPI frame layout)
    'OBDEREN2947': ('OBDEREN2947,Cls,D2947,01,01,DC,DC2334A,--------', False, '2947'),
    'OBDEREN2949': ('OBDEREN2949,Cls,D2949,01,01,DC,DC2732A,--------', True, '2949'),
}
CONTROLLER_ID = 'USBSPI,STANDIN,01,01,DC,DC590,--------'

FIFO_CHANNELS = collections.OrderedDict([('I1', 0xF7), ('I2', 0xF8), ('BAT', 0xF9), ('AUX', 0xFA)])
FIFO_ALL = 0xFB
FIFO_FILL_TAG = 0xFF
STATUS_FIRST, STATUS_LAST, MASK_FIRST = 0x80, 0x87, 0x88
SHARED_ROW = 0xF0
REGSCTRL = 0xFF
ARA_ADDR = 0x0C
AUX_SLAVES = (0x10, 0x12, 0x14, 0x48, 0x49, 0x4A, 0x64)

VERBOSE = False


def log(label, text):
    if VERBOSE:
        try:
            sys.stderr.write('[%s] %s\n' % (label, text))
            sys.stderr.flush()
        except (OSError, ValueError):
            pass


def pec15(data):
    """15-bit PEC (CAN CRC15 polynomial 0x4599, seed 16), shifted left by one as sent."""
    rem = 16
    for b in data:
        for bit in range(7, -1, -1):
            din = ((b >> bit) & 1) ^ ((rem >> 14) & 1)
            rem = (rem << 1) & 0x7FFF
            if din:
                rem ^= 0x4599
    return (rem << 1) & 0xFFFF


# ---------------------------------------------------------------------------------------------
# Register memory of the chip
# ---------------------------------------------------------------------------------------------

class Chip:
    """Two pages of 256 bytes; the page is bit 0 of REGSCTRL (0xFF); 0xF0-0xFF is one row shared
    by both pages. Status registers 0x80-0x87 (page 0) clear on read. On the 2949 the FIFO
    addresses 0xF7-0xFA (and 0xFB for all four) stream FIFO samples instead of memory."""

    def __init__(self, has_fifo):
        self.mem = [bytearray(256), bytearray(256)]
        self.has_fifo = has_fifo
        self.fifo = {addr: collections.deque() for addr in FIFO_CHANNELS.values()}
        self.fifo_all_next = 0
        self.fast = [0] * 5
        self.ara_answered = False

    def page(self):
        return self.mem[0][REGSCTRL] & 1

    def _bank(self, addr):
        return self.mem[0] if addr >= SHARED_ROW else self.mem[self.page()]

    def load(self, addr9, data):
        for v in data:
            if addr9 > 0x1FF:
                raise ValueError('address beyond 0x1FF')
            page, addr = addr9 >> 8, addr9 & 0xFF
            (self.mem[0] if addr >= SHARED_ROW else self.mem[page])[addr] = v
            addr9 += 1

    def read_byte(self, addr):
        bank = self._bank(addr)
        value = bank[addr]
        if STATUS_FIRST <= addr <= STATUS_LAST and bank is self.mem[0]:
            bank[addr] = 0
        return value

    def write_byte(self, addr, value):
        self._bank(addr)[addr] = value & 0xFF
        if STATUS_FIRST <= addr <= MASK_FIRST + 7:
            self.ara_answered = False

    def is_fifo(self, addr):
        return self.has_fifo and FIFO_CHANNELS['I1'] <= addr <= FIFO_ALL

    def reader(self, addr):
        """Bytes of a burst read from addr: auto-increment within the page; from a FIFO address on,
        the FIFO stream."""
        addr &= 0xFF
        while not self.is_fifo(addr):
            yield self.read_byte(addr)
            addr = (addr + 1) & 0xFF
        while True:
            yield from self.fifo_sample(addr)

    def write_burst(self, addr, data):
        for v in data:
            self.write_byte(addr & 0xFF, v)
            addr = (addr + 1) & 0xFF

    def fifo_sample(self, addr):
        """One FIFO slot: data MSB first, then the tag. FIFO-all rotates I1, I2, BAT, AUX."""
        if addr == FIFO_ALL:
            addr = list(FIFO_CHANNELS.values())[self.fifo_all_next]
            self.fifo_all_next = (self.fifo_all_next + 1) % len(FIFO_CHANNELS)
        queue = self.fifo[addr]
        if not queue:
            return 0x00, 0x00, FIFO_FILL_TAG
        value, tag = queue.popleft()
        return (value >> 8) & 0xFF, value & 0xFF, tag

    def alert_pending(self):
        """An unmasked status bit (mask bit 1 = alert disabled) pulls ALERT low until an alert
        response has been answered; a write to the status or mask registers re-arms it."""
        if self.ara_answered:
            return False
        return any(self.mem[0][STATUS_FIRST + i] & ~self.mem[0][MASK_FIRST + i] & 0xFF for i in range(8))


# ---------------------------------------------------------------------------------------------
# I2C slaves and buses
# ---------------------------------------------------------------------------------------------

class RegMemSlave:
    """Plain register memory at an I2C address: the first byte written after a start sets the
    register pointer, further bytes are written from it on; a read returns memory from the pointer
    on. Each transfer auto-increments its own cursor and leaves the pointer where it was set, so a
    read without register (e.g. of the ADC) returns the same bytes every time."""

    def __init__(self):
        self.mem = bytearray(256)
        self.ptr = 0
        self.cursor = None

    def start(self, read):
        self.cursor = self.ptr if read else None
        return True

    def write(self, value):
        if self.cursor is None:
            self.ptr = self.cursor = value
        else:
            self.mem[self.cursor] = value
            self.cursor = (self.cursor + 1) & 0xFF

    def read(self):
        if self.cursor is None:
            self.cursor = self.ptr
        value = self.mem[self.cursor]
        self.cursor = (self.cursor + 1) & 0xFF
        return value


class ChipI2CSlave:
    """The chip on I2C: register pointer as in RegMemSlave, reads and writes go through the chip's
    register memory (clear-on-read, FIFO streaming)."""

    def __init__(self, chip):
        self.chip = chip
        self.ptr = 0
        self.expect_ptr = False
        self.rd = None

    def start(self, read):
        self.expect_ptr = not read
        self.rd = None
        return True

    def write(self, value):
        if self.expect_ptr:
            self.ptr, self.expect_ptr = value, False
        else:
            self.chip.write_byte(self.ptr, value)
            self.ptr = (self.ptr + 1) & 0xFF

    def read(self):
        if self.rd is None:
            self.rd = self.chip.reader(self.ptr)
        self.ptr = (self.ptr + 1) & 0xFF
        return next(self.rd)


class AraSlave:
    """SMBus alert response address 0x0C: answers a read with the alerting chip's 8-bit address."""

    def __init__(self, chip, chip_addr):
        self.chip, self.chip_addr = chip, chip_addr

    def start(self, read):
        return read and self.chip.alert_pending()

    def write(self, value):
        pass

    def read(self):
        self.chip.ara_answered = True
        return self.chip_addr << 1


class I2CBus:
    def __init__(self, slaves):
        self.slaves = slaves
        self.cur = None

    def select(self, addr_byte):
        """Address byte after a start; returns the acknowledge."""
        slave = self.slaves.get(addr_byte >> 1)
        self.cur = slave if slave is not None and slave.start(addr_byte & 1 == 1) else None
        return self.cur is not None

    def write(self, value):
        if self.cur is not None:
            self.cur.write(value)

    def read(self):
        return self.cur.read() if self.cur is not None else None

    def stop(self):
        self.cur = None


# ---------------------------------------------------------------------------------------------
# SPI slaves (chip select framed, full duplex byte transfers)
# ---------------------------------------------------------------------------------------------

class Spi2947:
    """Frame: [0x01 read | 0x00 write] [register] then data, auto-incrementing."""

    def __init__(self, chip):
        self.chip = chip
        self.active = False

    def begin(self):
        self.active, self.n, self.rd = True, 0, None

    def end(self):
        self.active = False

    def xfer(self, mosi):
        if not self.active:
            return 0xFF
        n = self.n
        self.n += 1
        if n == 0:
            self.cmd = mosi
            return 0x00
        if n == 1:
            self.addr = mosi
            if self.cmd & 1:
                self.rd = self.chip.reader(mosi)
            return 0x00
        if self.rd is not None:
            return next(self.rd)
        self.chip.write_byte(self.addr, mosi)
        self.addr = (self.addr + 1) & 0xFF
        return 0x00


class Spi2949:
    """Direct-command frame as ProcessSPIData decodes it: byte0 with bits 1 and 2 set, byte1 =
    register (page from REGSCTRL), bytes 2-3 = PEC15 of bytes 0-1, byte4 = mode (bits 7:6 01 write,
    10 read; size code ((m>>1)&0x0C)|(m&3) = bytesPerPec-1; parity bit 2 = b0^b1, bit 5 = b3^b4),
    then blocks of bytesPerPec data bytes + PEC15. A read answers on MISO with 5 header bytes and
    blocks of data + PEC15 (DecodePayload2949). A write stores blocks until the first bad PEC.
    Anything else (e.g. 68xx commands) leaves MISO high (0xFF)."""

    def __init__(self, chip):
        self.chip = chip
        self.active = False

    def begin(self):
        self.active, self.mosi, self.mode, self.failed = True, [], None, False

    def end(self):
        self.active = False

    def _header(self):
        b0, b1, p0, p1, m = self.mosi
        pec_ok = pec15([b0, b1]) == (p0 << 8 | p1)
        parity_ok = (m & 0x24) == (((m << 1) ^ (m << 2)) & 0x24)
        rw = m & 0xC0
        if (b0 & 6) != 6 or not pec_ok or not parity_ok or rw not in (0x40, 0x80):
            log('spi', 'frame ignored: %s' % bytes(self.mosi).hex())
            return
        self.bpp = (((m >> 1) & 0x0C) | (m & 3)) + 1
        self.addr = b1
        self.mode = 'read' if rw == 0x80 else 'write'
        if self.mode == 'read':
            self.rd = self.chip.reader(b1)

    def xfer(self, mosi):
        if not self.active:
            return 0xFF
        i = len(self.mosi)
        self.mosi.append(mosi)
        if i < 5:
            if i == 4:
                self._header()
            return 0xFF
        if self.mode is None:
            return 0xFF
        k = (i - 5) % (self.bpp + 2)
        if self.mode == 'read':
            if k == 0:
                data = [next(self.rd) for _ in range(self.bpp)]
                pec = pec15(data)
                self.block = data + [pec >> 8, pec & 0xFF]
            return self.block[k]
        if k == self.bpp + 1 and not self.failed:
            block = self.mosi[i - self.bpp - 1:i - 1]
            if pec15(block) == (self.mosi[i - 1] << 8 | mosi):
                self.chip.write_burst(self.addr, block)
                self.addr = (self.addr + self.bpp) & 0xFF
            else:
                log('spi', 'write PEC error, rest of frame discarded')
                self.failed = True
        return 0xFF


# ---------------------------------------------------------------------------------------------
# The board: chip, buses, pins
# ---------------------------------------------------------------------------------------------

class Board:
    def __init__(self, chip_name, i2c_addr, board_id):
        id_line, has_fifo, spi_kind = CHIPS[chip_name]
        self.board_id = board_id or id_line
        self.chip = Chip(has_fifo)
        self.i2c_addr = i2c_addr
        self.main_bus = I2CBus({i2c_addr: ChipI2CSlave(self.chip), ARA_ADDR: AraSlave(self.chip, i2c_addr)})
        self.aux = {addr: RegMemSlave() for addr in AUX_SLAVES}
        self.aux_bus = I2CBus(self.aux)
        self.spi = Spi2947(self.chip) if spi_kind == '2947' else Spi2949(self.chip)
        self.pins = {}
        self.ain = {}
        self.fpga = {}
        self.t0 = time.time()

    def spi_transfer(self, mosi):
        self.spi.begin()
        miso = [self.spi.xfer(b) for b in mosi]
        self.spi.end()
        return miso

    def i2c_read(self, bus, slave, reg, n):
        """Register read; None when the slave does not acknowledge."""
        if reg is not None:
            if not bus.select(slave << 1):
                return None
            bus.write(reg)
        if not bus.select(slave << 1 | 1):
            return None
        data = [bus.read() for _ in range(n)]
        bus.stop()
        return data

    def i2c_write(self, bus, slave, data):
        if not bus.select(slave << 1):
            return False
        for v in data:
            bus.write(v)
        bus.stop()
        return True


def parse_hex_bytes(tokens):
    out = []
    for t in tokens:
        t = t[2:] if t.lower().startswith('0x') else t
        if len(t) % 2:
            t = '0' + t
        out.extend(bytes.fromhex(t))
    return out


def load_regs(path, board):
    """Reads the regs file (format in README.md)."""
    with open(path) as f:
        lines = f.readlines()
    for lineno, line in enumerate(lines, 1):
        tok = line.split('#', 1)[0].split()
        if not tok:
            continue
        key = tok[0].lower()
        try:
            if key == 'fifo':
                addr = FIFO_CHANNELS[tok[1].upper()]
                for t in tok[2:]:
                    value, _, tag = t.partition(':')
                    v = int(value, 0)
                    if not -0x8000 <= v <= 0xFFFF:
                        raise ValueError('sample %s out of 16-bit range' % value)
                    board.chip.fifo[addr].append((v & 0xFFFF, int(tag, 16) if tag else 0x00))
            elif key == 'aux':
                slave = board.aux[int(tok[1], 0)]
                reg = int(tok[2], 0)
                for v in parse_hex_bytes(tok[3:]):
                    slave.mem[reg & 0xFF] = v
                    reg += 1
            elif key == 'fpga':
                addr = int(tok[1], 0)
                for t in tok[2:]:
                    w = int(t, 0) & 0xFFFF
                    board.fpga[(addr & 0xFF, addr >> 8 & 0xFF)] = (w & 0xFF, w >> 8)
                    addr += 1
            elif key == 'pin':
                board.pins[int(tok[1], 0)] = 1 if int(tok[2], 0) else 0
            elif key == 'ain':
                board.ain[int(tok[1], 0)] = int(tok[2], 0) & 0xFFFF
            elif key == 'fast':
                values = [int(t, 0) & 0xFFFF for t in tok[1:]]
                if len(values) > 5:
                    raise ValueError('fast takes at most 5 values')
                board.chip.fast = values + [0] * (5 - len(values))
            else:
                board.chip.load(int(tok[0], 0), parse_hex_bytes(tok[1:]))
        except (ValueError, KeyError, IndexError) as e:
            sys.exit('%s:%d: cannot read "%s" (%s)' % (path, lineno, line.strip(), e))


# ---------------------------------------------------------------------------------------------
# Protocols. Each handler gets the received bytes in whatever pieces they arrive and answers
# through send(); reset() is called when the port is opened.
# ---------------------------------------------------------------------------------------------

class DC590:
    """ASCII command interpreter as ComDC590 drives it; the reply line ends at each 'Z'."""
    ARGS = {'S': 2, 'T': 2, 'D': 4, 'M': 1, 'K': 2, 'j': 2, 'k': 1}
    hello = b'hello\n'

    def __init__(self, board, send):
        self.board, self.send = board, send
        self.loop = ''
        self.reset()

    def reset(self):
        self.buf = ''
        self.recording = None
        self.mode = 'SPI'
        self.addr_next = False
        self.board.main_bus.stop()
        self.board.aux_bus.stop()
        self.board.spi.end()

    def bus(self):
        return self.board.aux_bus if self.mode == 'AUX' else self.board.main_bus

    def feed(self, data):
        self.buf += data.decode('latin-1')
        out = []
        while self.buf:
            c = self.buf[0]
            if self.recording is not None:
                self.buf = self.buf[1:]
                if c == 'u':
                    self.loop, self.recording = self.recording.replace('w', ''), None
                else:
                    self.recording += c
                continue
            need = 1 + self.ARGS.get(c, 0)
            if len(self.buf) < need:
                break
            cmd, self.buf = self.buf[:need], self.buf[need:]
            try:
                self.execute(cmd, out)
            except ValueError:
                log('dc590', 'ignored %r' % cmd)
        if out:
            self.send(''.join(out).encode('latin-1'))

    def execute(self, cmd, out):
        c, arg = cmd[0], cmd[1:]
        board = self.board
        i2c = self.mode in ('I2C', 'AUX')
        if c == 'S':
            value = int(arg, 16)
            if not i2c:
                board.spi.xfer(value)
            elif self.addr_next:
                self.addr_next = False
                if not self.bus().select(value):
                    out.append('N')
            else:
                self.bus().write(value)
        elif c == 'T':
            out.append('%02X' % board.spi.xfer(int(arg, 16)))
        elif c in 'QR':
            if not i2c:
                out.append('%02X' % board.spi.xfer(0xFF))
            else:
                value = self.bus().read()
                if value is not None:
                    out.append('%02X' % value)
        elif c == 's':
            self.addr_next = True
        elif c == 'p':
            self.addr_next = False
            self.bus().stop()
        elif c in 'xg':
            if not board.spi.active:
                board.spi.begin()
        elif c in 'XG':
            board.spi.end()
        elif c == 'Z':
            out.append('\n')
        elif c == 'P':
            out.append('P')
        elif c == 'D':
            if out:
                self.send(''.join(out).encode('latin-1'))
                del out[:]
            time.sleep(min(int(arg, 16), 1000) / 1000.0)
        elif c == 'M':
            self.mode = {'I': 'I2C', 'S': 'SPI', 'X': 'AUX'}.get(arg, self.mode)
        elif c == 'i':
            out.append(CONTROLLER_ID + '\n')
        elif c == 'I':
            out.append(board.board_id + '\n')
        elif c == 't':
            self.recording = ''
        elif c == 'v':
            out.append(self.loop)
        elif c == 'w':
            self.buf = self.loop + self.buf
        elif c == 'K':
            board.pins[int(arg[1], 16) + 2] = 1 if arg[0] == '1' else 0
        elif c == 'k':
            out.append('1' if board.pins.get(int(arg, 16) + 2, 0) else '0')
        # 'j' (pin output enable), 'u' outside a recording and unknown characters need no action.


class Munduino:
    """ASCII protocol of ComMunduino: '<hex payload><command char>' -> '<answer><command char>x';
    '@' in the answer marks an error."""
    COMMANDS = set('RIiSsrwZzkjKylmnopqtv')
    hello = None

    def __init__(self, board, send):
        self.board, self.send = board, send
        self.reset()

    def reset(self):
        self.payload = ''
        self.mode = 'I2C'

    def feed(self, data):
        for ch in data.decode('latin-1'):
            if ch in self.COMMANDS:
                payload, self.payload = self.payload, ''
                try:
                    answer = self.execute(ch, payload)
                except (ValueError, IndexError):
                    answer = '@'
                self.send((answer + ch + 'x').encode('latin-1'))
            elif ch in '0123456789ABCDEFabcdef':
                self.payload += ch.upper()

    @staticmethod
    def frame(payload, cmd):
        """Strips the length prefix (3 hex chars for r/w, 2 for the soft-I2C commands; the value
        counts the whole payload) and returns the bytes."""
        for n in ((3, 2) if cmd in 'rw' else (2, 3)):
            if len(payload) > n and int(payload[:n], 16) == len(payload):
                return list(bytes.fromhex(payload[n:]))
        raise ValueError('bad length prefix')

    def execute(self, c, payload):
        board = self.board
        if c == 'R':
            return ''
        if c in 'IS':
            self.mode = 'I2C' if c == 'I' else 'SPI'
            return ''
        if c in 'is':
            if self.mode == ('I2C' if c == 'i' else 'SPI'):
                self.mode = None
            return ''
        if c in 'Zzylo':
            return ''
        if c == 'r' or c == 'w':
            data = self.frame(payload, c)
            if self.mode == 'SPI':
                miso = board.spi_transfer(data)
                return ''.join('%02X' % v for v in miso) if c == 'r' else ''
            if self.mode != 'I2C' or len(data) < 2:
                return '@'
            if c == 'r':
                rd = board.i2c_read(board.main_bus, data[0], data[1], len(data) - 2)
                return '@' if rd is None else ''.join('%02X' % v for v in rd)
            return '' if board.i2c_write(board.main_bus, data[0], data[1:]) else '@'
        if c == 'k' or c == 'K':
            data = self.frame(payload, c)
            reg, n = (data[1], len(data) - 2) if c == 'k' else (None, len(data) - 1)
            rd = board.i2c_read(board.aux_bus, data[0], reg, n)
            return '@' if rd is None else ''.join('%02X' % v for v in rd)
        if c == 'j':
            data = self.frame(payload, c)
            return '' if board.i2c_write(board.aux_bus, data[0], data[1:]) else '@'
        if c == 'm':
            pin, value = bytes.fromhex(payload)
            board.pins[pin] = 1 if value else 0
            return '%02X' % board.pins[pin]
        if c == 'n':
            return '%02X' % board.pins.get(int(payload, 16), 0)
        if c == 'q':
            return '%02X' % board.pins.get(int(payload, 16), 1)
        if c == 'p':
            return '%04X' % board.ain.get(int(payload, 16), 0)
        if c == 't':
            return '%d' % (int((time.time() - board.t0) * 1000) & 0xFFFFFFFF)
        if c == 'v':
            rd = board.i2c_read(board.main_bus, ARA_ADDR, None, 1)
            return '@' if rd is None else '%02X' % rd[0]
        return '@'


class BinIF:
    """Binary protocol of ComMunduinoBinIF: byte0 = command nibble | length bits 11..8,
    byte1 = length bits 7..0 (for commands with a length); replies start with the command byte."""
    RAW, WRITE, READ, WAKEUP, EN_PEC, SPI_CFG = 0x00, 0x10, 0x20, 0x30, 0x40, 0x50
    RD_FAST, ADCV, RD_FIFO, ECHO, ERROR = 0x80, 0x90, 0xA0, 0xE0, 0xF0
    FIFO_CHUNK = 256
    hello = None

    def __init__(self, board, send):
        self.board, self.send = board, send
        self.reset()

    def reset(self):
        self.buf = bytearray()

    def feed(self, data):
        self.buf += data
        while self.buf:
            cmd = self.buf[0] & 0xF0
            if cmd in (self.RAW, self.WRITE, self.READ, self.RD_FIFO, self.ECHO):
                if len(self.buf) < 2:
                    return
                length = (self.buf[0] & 0x0F) << 8 | self.buf[1]
                need = {self.RAW: 2 + length, self.WRITE: 3 + length, self.ECHO: 2 + length}.get(cmd, 3)
            else:
                length, need = 0, 1
            if len(self.buf) < need:
                return
            frame, self.buf = bytes(self.buf[:need]), self.buf[need:]
            self.send(self.execute(cmd, length, frame))

    def execute(self, cmd, length, frame):
        chip = self.board.chip
        if cmd == self.ECHO:
            return bytes([cmd]) + frame[2:]
        if cmd == self.READ:
            rd = chip.reader(frame[2])
            return bytes([cmd] + [next(rd) for _ in range(length)])
        if cmd == self.WRITE:
            chip.write_burst(frame[2], frame[3:])
            return bytes([cmd])
        if cmd == self.RAW:
            return bytes([cmd] + self.board.spi_transfer(frame[2:]))
        if cmd == self.RD_FIFO:
            out = bytearray()
            addr, left = frame[2], length
            while left > 0:
                n = min(left, self.FIFO_CHUNK)
                out += bytes([cmd, n >> 8, n & 0xFF])
                for _ in range(n):
                    hi, lo = chip.fifo_sample(addr)[:2] if chip.is_fifo(addr) else (0, 0)
                    out += bytes([lo, hi])
                left -= n
            return bytes(out)
        if cmd == self.RD_FAST:
            out = bytearray([cmd])
            for v in chip.fast:
                out += bytes([v & 0xFF, v >> 8])
            return bytes(out)
        if cmd in (self.WAKEUP, self.ADCV, self.EN_PEC, self.SPI_CFG):
            return bytes([cmd])
        return bytes([self.ERROR])


class FPGA:
    """Word protocol of ComFPGAVCP as plain memory: 'r' a0 a1 -> echo, d0 d1, 'R';
    'w' a0 a1 d0 d1 -> echo, 'W'. Bytes are stored in wire order."""
    hello = None

    def __init__(self, board, send):
        self.board, self.send = board, send
        self.reset()

    def reset(self):
        self.buf = bytearray()

    def feed(self, data):
        self.buf += data
        while self.buf:
            c = self.buf[0]
            need = {ord('r'): 3, ord('w'): 5}.get(c, 1)
            if len(self.buf) < need:
                return
            frame, self.buf = bytes(self.buf[:need]), self.buf[need:]
            key = (frame[1], frame[2]) if need > 1 else None
            if c == ord('r'):
                self.send(frame + bytes(self.board.fpga.get(key, (0, 0))) + b'R')
            elif c == ord('w'):
                self.board.fpga[key] = (frame[3], frame[4])
                self.send(frame + b'W')


PROTOCOLS = {'dc590': DC590, 'munduino': Munduino, 'binif': BinIF}


# ---------------------------------------------------------------------------------------------
# Pseudo terminal linked as /dev/ttyUSB<n>
# ---------------------------------------------------------------------------------------------

class PtyPort:
    """A pty whose slave is linked as /dev/ttyUSB<n>. Opens and closes of the slave by the program
    under test are seen through inotify, so a close quickly followed by an open is not missed."""
    IN_CLOSE_WRITE, IN_CLOSE_NOWRITE, IN_OPEN = 0x08, 0x10, 0x20

    def __init__(self, label, handler_class, board):
        self.label = label
        self.master, slave = os.openpty()
        tty.setraw(slave)
        self.slave_name = os.ttyname(slave)
        os.close(slave)
        os.set_blocking(self.master, False)
        libc = ctypes.CDLL(None, use_errno=True)
        self.inotify = libc.inotify_init1(os.O_NONBLOCK | os.O_CLOEXEC)
        if self.inotify < 0 or libc.inotify_add_watch(
                self.inotify, self.slave_name.encode(),
                self.IN_OPEN | self.IN_CLOSE_WRITE | self.IN_CLOSE_NOWRITE) < 0:
            raise OSError(ctypes.get_errno(), 'inotify on ' + self.slave_name)
        self.handler = handler_class(board, self.send)
        self.opens = 0
        self.link = None
        n = 0
        while self.link is None:
            path = '/dev/ttyUSB%d' % n
            try:
                os.symlink(self.slave_name, path)
                self.link = path
            except FileExistsError:
                n += 1

    def unlink(self):
        try:
            if self.link and os.readlink(self.link) == self.slave_name:
                os.unlink(self.link)
        except OSError:
            pass

    def send(self, data):
        if not data or not self.opens:
            return
        log(self.label, 'tx %r' % data)
        view = memoryview(data)
        while view:
            try:
                view = view[os.write(self.master, view):]
            except OSError as e:
                if e.errno != errno.EAGAIN:
                    return
                time.sleep(0.001)

    def read_master(self):
        try:
            return os.read(self.master, 4096)
        except OSError:
            return b''

    def on_open(self):
        # Drop anything a previous session left unread, then greet as the board does on reset.
        termios.tcflush(self.master, termios.TCOFLUSH)
        self.handler.reset()
        log(self.label, 'port opened')
        if self.handler.hello:
            time.sleep(0.03)
            self.send(self.handler.hello)

    def on_close(self):
        while self.read_master():
            pass
        log(self.label, 'port closed')

    def serve(self):
        poller = select.poll()
        poller.register(self.inotify, select.POLLIN)
        watching_master = False
        while True:
            for fd, flags in poller.poll():
                if fd == self.inotify:
                    events = os.read(self.inotify, 4096)
                    off = 0
                    while off < len(events):
                        mask, name_len = struct.unpack_from('iIII', events, off)[1::2]
                        off += 16 + name_len
                        if mask & self.IN_OPEN:
                            self.opens += 1
                            self.on_open()
                        elif mask & (self.IN_CLOSE_WRITE | self.IN_CLOSE_NOWRITE) and self.opens:
                            self.opens -= 1
                            if not self.opens:
                                self.on_close()
                    # While nobody holds the slave, the master only reports hang-up.
                    if bool(self.opens) != watching_master:
                        watching_master = bool(self.opens)
                        if watching_master:
                            poller.register(self.master, select.POLLIN)
                        else:
                            poller.unregister(self.master)
                elif flags & select.POLLIN:
                    data = self.read_master()
                    if data:
                        log(self.label, 'rx %r' % data)
                        try:
                            self.handler.feed(data)
                        except Exception:
                            traceback.print_exc()
                            self.handler.reset()
                else:
                    time.sleep(0.001)


def main():
    global VERBOSE
    ap = argparse.ArgumentParser(description='Stand-in for the USB demo board (not the device).')
    ap.add_argument('chip', type=str.upper, choices=sorted(CHIPS), metavar='CHIP',
                    help='OBDEREN2947 (board DC2334A) or OBDEREN2949 (board DC2732A)')
    ap.add_argument('regs', nargs='?', help='regs file with initial register contents and FIFO samples')
    ap.add_argument('--proto', choices=sorted(PROTOCOLS), default='dc590', help='wire protocol (default dc590)')
    ap.add_argument('--fpga', action='store_true', help='also serve the lab-bench FPGA on a second port')
    ap.add_argument('--i2c-addr', type=lambda s: int(s, 0), default=0x5C,
                    help='7-bit I2C address of the chip (default 0x5C)')
    ap.add_argument('--board-id', help='board ID line answered to "I" (default per chip)')
    ap.add_argument('-v', '--verbose', action='store_true', help='log the traffic to stderr')
    args = ap.parse_args()
    VERBOSE = args.verbose
    if not 0 < args.i2c_addr < 0x80 or args.i2c_addr == ARA_ADDR:
        ap.error('--i2c-addr must be a 7-bit address other than 0x0C')

    board = Board(args.chip, args.i2c_addr, args.board_id)
    if args.regs:
        load_regs(args.regs, board)

    ports = []

    def unlink_all():
        for p in ports:
            p.unlink()

    def stop(*_):
        unlink_all()
        os._exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    signal.signal(signal.SIGHUP, stop)
    try:
        ports.append(PtyPort('board', PROTOCOLS[args.proto], board))
        if args.fpga:
            ports.append(PtyPort('fpga', FPGA, board))
    except BaseException:
        unlink_all()
        raise
    sys.stderr.write('demo-board stand-in (%s, %s): run the program under test with LD_PRELOAD=%s\n'
                     % (args.chip, args.proto, os.path.join(HERE, 'ptyshim.so')))
    sys.stdout.write('PORT %s\n' % ports[0].link)
    if args.fpga:
        sys.stdout.write('FPGA %s\n' % ports[1].link)
    sys.stdout.flush()
    for p in ports:
        threading.Thread(target=p.serve, daemon=True).start()
    while True:
        signal.pause()


if __name__ == '__main__':
    main()
