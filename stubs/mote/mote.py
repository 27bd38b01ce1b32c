#!/usr/bin/env python3
"""Stand-in for the devices on SW_MOTE's serial ports, for a machine without them: the LoRaWAN end device
(MOTE) with its test jig and AT module, the modulator (MOTE CMD) and the RF generator (Gerador).
Makes one pseudo-terminal a port, linked at <folder>/MOTE, <folder>/MOTE_CMD and <folder>/GERADOR
(folder: the first argument, else /tmp/sw_mote), prints every frame that arrives, and answers on MOTE from a
state that the commands change. Run: python3 stubs/mote/mote.py [folder]"""
import os
import select
import sys
import tty

PADRAO = {'MODO': 1, 'CLASSE': 0, 'CANAL': 0, 'DR': 0, 'ADR': 1, 'ACK': 1, 'CONFIRMADO': 0,
          'KEEPALIVE': 0, 'DEBUG': 0, 'XTAL': 0}
CONFIG = {0x27: 'MODO', 0x53: 'CLASSE', 0x36: 'CANAL', 0x55: 'DR', 0x54: 'ADR', 0x58: 'ACK',
          0x56: 'CONFIRMADO', 0x57: 'KEEPALIVE', 0xDB: 'DEBUG', 0x13: 'XTAL'}
TLM = {0x61: 'duty cycle', 0x64: 'ler tipo', 0x65: 'habilita', 0x66: 'desabilita', 0x6A: 'solicita medida'}


def crc(dados):
    """Utils.calculaCRC."""
    c = 0xC181
    for b in dados:
        c ^= b
        for _ in range(8):
            c = (c >> 1) ^ 0xA001 if c & 1 else c >> 1
    return c


def com_crc(quadro):
    c = crc(quadro[:-2])
    return bytes(quadro[:-2]) + bytes([c & 0xFF, c >> 8])


def tamanho(porta, buf):
    """Size of the frame at the front of buf; 0 while it is incomplete."""
    if porta == 'GERADOR':
        n = buf.find(b'\n') + 1
    elif porta == 'MOTE_CMD':
        n = buf[0]
    elif buf.startswith(b'AT+ATUALIZAFW='):
        n = 14 + buf[15] if len(buf) > 15 else 0
    elif buf.startswith(b'AT+ATIVABANCO='):
        n = 26
    elif buf.startswith(b'AT'):
        n = buf.find(b'\r\n') + 2 if b'\r\n' in buf else 0
    elif buf[0] in (0x01, 0xAA):
        n = buf[1] if len(buf) > 1 else 0
    elif buf.startswith(b'\x55\x55'):
        n = 7 if len(buf) > 2 and buf[2] == 4 else 14
    else:
        n = len(buf)  # serial transparente: o que chegou
    return n if 0 < n <= len(buf) else 0


class Mote:
    def __init__(self):
        self.estado = dict(PADRAO)
        self.fcnt = 0
        self.portadora = 0
        self.pinos = {}
        self.reles = [0, 0, 0, 0]
        self.ns = bytes(4)
        self.tipos, self.habilitadas, self.tempos = {}, {}, {}
        self.fw = bytearray()

    def parametros(self):
        e = self.estado
        return ('P MODO=%s CLASSE=%d CANAL=%d DR=%d ADR=%d ACK=%d CONFIRMADO=%d KEEPALIVE=%d DEBUG=%d XTAL=%d '
                'FCNT=%d PORTADORA=%d\r\n' % (('ABP', 'OTAA')[e['MODO'] & 1], e['CLASSE'], e['CANAL'], e['DR'],
                                             e['ADR'], e['ACK'], e['CONFIRMADO'], e['KEEPALIVE'], e['DEBUG'],
                                             e['XTAL'], self.fcnt, self.portadora)).encode()

    def at(self, comando):
        e = self.estado
        if comando == 'KEYS?':
            return '+KEYS: MODO=%s DEVEUI=0004A30B001C0530 APPKEY=2B7E151628AED2A6ABF7158809CF4F3C' % (
                ('ABP', 'OTAA')[e['MODO'] & 1])
        if comando == 'RX?':
            return '+RX: CLASSE=%d RX1_DELAY=1 RX2_DR=8' % e['CLASSE']
        if comando == 'RF?':
            return '+RF: CANAL=%d DR=%d ADR=%d' % (e['CANAL'], e['DR'], e['ADR'])
        if comando == 'MODULE?':
            return '+MODULE: LORAWAN-AT (stand-in)'
        if comando.startswith('PIN=') and comando.endswith('?'):
            pino = int(comando[4:-1])
            return '+PIN: %d=%d' % (pino, self.pinos.get(pino, 0))
        return None

    def trata(self, q):
        """Takes one frame on the MOTE port; returns the answer, or None."""
        if q.startswith(b'AT+ATUALIZAFW='):
            self.fw += q[17:-2]
            total = len(self.fw) & 0xFFFF
            return com_crc([0x01, 0x09, 0xFC, 0x00, 0x00, total >> 8, total & 0xFF, 0, 0])
        if q.startswith(b'AT+ATIVABANCO='):
            ok = (q[18] << 8 | q[19]) == crc(self.fw)
            print('  CRC %04X, recebido %04X' % (q[18] << 8 | q[19], crc(self.fw)))
            return b'+ATIVABANCO: CRC OK\r\n' if ok else b'+ATIVABANCO: CRC ERRADO\r\n'
        if q.startswith(b'AT+APAGABANCO'):
            self.fw = bytearray()
            return com_crc([0x01, 0x05, 0xFB, 0, 0])
        if q.startswith(b'AT+'):
            resposta = self.at(q[3:].strip().decode('ascii', 'replace'))
            return resposta and (resposta + '\r\n').encode()
        if q[0] == 0xAA:
            return self.telemetria(q)
        if q[0] == 0x55:
            if q[2] == 0x04:
                self.reles[q[3]] = q[4]
                print('  reles (315 MHz, 433 AU, 433 US, 915 MHz):', self.reles)
            else:
                print('  valida ID do TLI', q[3])
            return None
        if q[0] != 0x01:
            print('  serial transparente:', q[:-2].decode('ascii', 'replace'))
            return None
        cmd = q[2]
        if cmd == 0xE0 and q[3] == 0xDE:
            resposta = self.trata(q[6:-2])
            return resposta and b'RX:' + resposta
        if cmd in CONFIG:
            self.estado[CONFIG[cmd]] = q[3]
        elif cmd in (0x2F, 0x3F, 0x5F):
            self.estado = dict(PADRAO)
        elif cmd == 0x3E:
            self.fcnt = 0
        elif cmd == 0xE0:
            self.fcnt += 1
            print('  uplink porta %d confirmado %d tentativas %d: %s' % (q[3], q[4], q[5], q[6:-2].hex().upper()))
        elif cmd == 0x42:
            self.pinos[q[3]] = q[4]
        elif cmd in (0x10, 0x11):
            self.portadora = cmd & 1
        elif cmd == 0xEA:
            self.ns = q[3:7]
            return bytes([0x01, 0x09, 0xEA]) + self.ns + bytes(2)
        elif cmd == 0xF3:
            c = q[3:-2]
            print('  sessao FOTA: DevAddr %s AppSKey %s Freq %s DR %s NwkSKey %s' % (
                c[:4].hex(), c[4:20].hex(), c[20:-17].hex(), c[-17:-16].hex(), c[-16:].hex()))
        elif cmd == 0xFA:
            return b'FW MOTE 1.0 (stand-in)\r\n'
        elif cmd == 0xFF:
            print('  reset')
        elif len(q) == 5:
            return self.parametros()
        return None

    def telemetria(self, q):
        porta = q[7] if len(q) > 7 else None
        if q[1] == 0x09:
            self.tipos, self.habilitadas, self.tempos = {}, {}, {}
        elif q[6] == 0x61:
            self.tempos[porta] = int.from_bytes(q[8:12], 'big')
        elif q[6] == 0x64:
            return bytes([0xAA, 0x0B]) + bytes(q[2:6]) + bytes([0x64, porta, self.tipos.get(porta, 0), 0, 0])
        elif q[6] in (0x65, 0x66):
            self.habilitadas[porta] = int(q[6] == 0x65)
        elif q[6] != 0x6A:
            self.tipos[porta] = q[6]
        print('  NS %s %s tipos %s habilitadas %s tempos %s' % (
            q[2:6].hex().upper(), TLM.get(q[6], 'tipo/default'), self.tipos, self.habilitadas, self.tempos))
        return None


def main():
    pasta = sys.argv[1] if len(sys.argv) > 1 else '/tmp/sw_mote'
    os.makedirs(pasta, exist_ok=True)
    portas = {}
    for nome in ('MOTE', 'MOTE_CMD', 'GERADOR'):
        mestre, escravo = os.openpty()
        tty.setraw(escravo)
        caminho = os.path.join(pasta, nome)
        if os.path.lexists(caminho):
            os.remove(caminho)
        os.symlink(os.ttyname(escravo), caminho)
        portas[mestre] = [nome, escravo, b'']
        print('%s: %s' % (nome, caminho), flush=True)
    mote = Mote()
    while True:
        for fd in select.select(list(portas), [], [])[0]:
            porta = portas[fd]
            porta[2] += os.read(fd, 4096)
            while porta[2]:
                n = tamanho(porta[0], porta[2])
                if not n:
                    break
                q, porta[2] = porta[2][:n], porta[2][n:]
                if porta[0] == 'GERADOR':
                    print('GERADOR:', q.decode('ascii', 'replace').strip())
                elif porta[0] == 'MOTE_CMD':
                    print('MOTE_CMD:', q.hex(' ').upper(), '(CRC %s)' % ('ok' if crc(q[2:-2]) == q[-2] | q[-1] << 8 else 'errado'))
                else:
                    print('MOTE:', q.hex(' ').upper())
                    resposta = mote.trata(q)
                    if resposta:
                        print('  resposta:', resposta.hex(' ').upper())
                        os.write(fd, resposta)
            sys.stdout.flush()


if __name__ == '__main__':
    main()
