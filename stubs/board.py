#!/usr/bin/env python3
"""Device stand-in: the USB programmer board (an Arduino Due) with a car ECU behind it.

Not the real firmware: a plain stand-in that lets TELDAZO run on a machine with no board. It opens
a pseudo terminal, links it at a port path (say /dev/ttyACM31) and answers each 504-byte frame with
one 504-byte frame, after about a millisecond, in 64-byte packets a millisecond apart, as a
full-speed USB link would. It logs what it receives on standard output, one line an event.

The ECU: flash loaded from the image file at start (missing bytes read FF) and saved after each
write or erase, where, as in real flash, a write only clears bits (so it needs an erase first);
SRAM at 0x40000000 that starts neither 0 nor FF; a JTAG ID; a supply voltage.

Frames (byte 0 first):
  before its app runs: 'i' info, 'G' runs the app, anything else is a loader line (plain reply)
  'i'        info: board ID big-endian at 28..31 and 35..38; 0x55 at 64, 0x4A at 66 once the app runs
  '0' text   a command line ending in Z, answered 'R'. Text commands:
               R7CA0MW13MW<addr>...  sets the read address (its bytes reversed)
               W<addr>...            writes the block gathered since '0','V' at addr (bytes reversed);
                                     0x30000000 is the flash's write window
               ...ERASEM...          fills the flash with FF
               ...LINKM...           the driver's link word 0x48415645 at 0x40000000
               ...RESETM...          resets the ECU: SRAM back to its start state
               ...PROGM...           runs the script's program step: 'R' at once, 'S' when done
  '0','V'    starts a block; '1',' ',0,n and '0',' ',0,n add n words from byte 4; '0',' ',1 ends
             host mode: each answered 'R'
  '0','i'    'R', then 'N' with the JTAG ID in the second word
  '2',n      'N',n and n words read from the read address, which moves on
  '3'        status: 'N' with 0x09 in its data once the last erase or write is done
  0x92       board update line: plain reply, counted
  'W',p,sw   'R'; sw '1' turns the supply on, else off
  '8'        plain reply, bytes 2..11 from the voltage while on, 0 while off
  'P',5,pins no reply; the pins are kept
"""
import argparse, os, signal, sys, time, tty

FRAME = 504
FLASH_SIZE = 0x300000
WINDOW = 0x30000000
SRAM = 0x40000000
LINK = 0x48415645

p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
p.add_argument("--link", default="/dev/ttyACM31")
p.add_argument("--image", required=True)
p.add_argument("--id", type=lambda v: int(v, 16), default=0x1A2B3C4D)
p.add_argument("--jtag", type=lambda v: int(v, 16), default=0x1318)
p.add_argument("--mv", type=int, default=13500)
a = p.parse_args()


def log(*w):
    print(*w, flush=True)


flash = bytearray(b"\xff" * FLASH_SIZE)
if os.path.exists(a.image):
    data = open(a.image, "rb").read()[:FLASH_SIZE]
    flash[:len(data)] = data
sram_start = bytes((0x5A + i) & 0x7F | 1 for i in range(0x1000))
sram = bytearray(sram_start)
app = False
read_addr = 0
block = bytearray()
done = False
power = False
updates = 0


def save():
    with open(a.image, "wb") as f:
        f.write(flash)


def rev(hex8):
    return int.from_bytes(bytes.fromhex(hex8)[::-1], "big")


def frame(head, body=b""):
    return (head + body).ljust(FRAME, b"\0")


def read(n):
    global read_addr
    out = bytearray()
    for addr in range(read_addr, read_addr + 4 * n):
        if SRAM <= addr < SRAM + len(sram):
            out.append(sram[addr - SRAM])
        else:
            out.append(flash[addr] if addr < FLASH_SIZE else 0xFF)
    read_addr += 4 * n
    return bytes(out)


def text_command(text):
    global read_addr, done, sram
    if text.startswith("R7CA0MW13MW"):
        read_addr = rev(text[11:19])
    elif text.startswith("W"):
        addr = rev(text[1:9])
        if WINDOW <= addr < WINDOW + FLASH_SIZE:
            at = addr - WINDOW
            flash[at:at + len(block)] = bytes(x & y for x, y in zip(flash[at:at + len(block)], block))
            save()
            log("write", hex(at), len(block))
        done = True
    if "ERASEM" in text:
        flash[:] = b"\xff" * FLASH_SIZE
        save()
        done = True
        log("erase")
    if "LINKM" in text:
        sram[0:4] = LINK.to_bytes(4, "big")
        log("link")
    if "RESETM" in text:
        sram = bytearray(sram_start)
        log("reset")


def send(reply):
    time.sleep(0.001)
    for i in range(0, len(reply), 64):
        os.write(master, reply[i:i + 64])
        time.sleep(0.001)


def answer(f):
    global app, block, done, power, updates
    c = f[0:1]
    if c == b"\x92":
        updates += 1
        log("update", updates)
        return frame(b"K")
    if c == b"i":
        info = bytearray(FRAME)
        info[0:1] = b"i"
        info[28:32] = info[35:39] = a.id.to_bytes(4, "big")
        if app:
            info[64], info[66] = 0x55, 0x4A
        return bytes(info)
    if not app:
        if c == b"G":
            app = True
            log("app run")
        else:
            log("loader", f.rstrip(b"\0 ").decode("latin-1"))
        return frame(b"K")
    if c == b"0" and f[1:2] == b"V":
        block = bytearray()
        return frame(b"R")
    if c in b"01" and f[1:2] == b" ":
        if f[2] == 0:
            block += f[4:4 + 4 * f[3]]
        return frame(b"R")
    if c == b"0" and f[1:2] == b"i":
        return frame(b"R") + frame(b"N\x02", bytes(4) + a.jtag.to_bytes(2, "big") + bytes(2))
    if c == b"0":
        text = f[1:].decode("latin-1").split("Z")[0]
        log("cmd", text)
        text_command(text)
        if "PROGM" in text:
            send(frame(b"R"))
            time.sleep(0.5)
            log("prog done")
            return frame(b"S")
        return frame(b"R")
    if c == b"2":
        return frame(b"N" + f[1:2], read(f[1]))
    if c == b"3":
        status, done = (b"\x09" if done else b"\0") * 16, False
        return frame(b"N\x04", status)
    if c == b"W":
        power = f[2:3] == b"1"
        log("power", "on" if power else "off")
        return frame(b"R")
    if c == b"8":
        volt = round(a.mv / 144) if power else 0
        return frame(b"K\0", bytes([volt]) * 10)
    if c == b"P":
        log("pins", f[2])
        return b""
    return frame(b"K")


master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(a.link):
    os.remove(a.link)
os.symlink(os.ttyname(slave), a.link)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
log("board on", a.link)
buf = b""
try:
    while True:
        buf += os.read(master, 4096)
        while len(buf) >= FRAME:
            f, buf = buf[:FRAME], buf[FRAME:]
            send(answer(f))
finally:
    os.remove(a.link)
