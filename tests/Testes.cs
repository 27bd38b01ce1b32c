/*
 * xUnit tests that drive the real Janela through its controls. Each test gets a fresh instance:
 * the constructor creates three pseudo-terminal devices, types their paths into the port boxes and
 * clicks Conectar, and Dispose disconnects and closes everything. Buttons are found by their text,
 * and every wait pumps the Windows Forms message loop so Janela's polling timer and Invoke calls
 * run; parallel runs are disabled for the assembly. Outgoing frames are compared byte for byte,
 * and replies are written to the devices and checked in the log or the read-only boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SW_MOTE
{
    //A Janela real, conectada a três dispositivos (MOTE, MOTE CMD e gerador), usada pelos seus controles
    public class Testes : IDisposable
    {
        private Dispositivo mote = new Dispositivo();
        private Dispositivo moteCMD = new Dispositivo();
        private Dispositivo gerador = new Dispositivo();
        private Janela janela = new Janela();

        public Testes()
        {
            // Connecting here means every test starts with the command panel enabled and
            // serialMOTE set.
            janela.Show();
            janela.cbMOTE.Text = mote.Caminho;
            janela.cbMOTECMD.Text = moteCMD.Caminho;
            janela.cbGerador.Text = gerador.Caminho;
            Clica(janela, "Conectar");
        }

        public void Dispose()
        {
            janela.FinalizaConexao();
            janela.Dispose();
            mote.Dispose();
            moteCMD.Dispose();
            gerador.Dispose();
        }

        public static bool Espera(Func<bool> condicao)
        {
            // Checks the condition, then pumps events and sleeps 5 ms between checks; returns
            // false after about 5 seconds instead of throwing, so callers wrap it in Assert.True.
            DateTime fim = DateTime.Now.AddSeconds(5);
            while (!condicao())
            {
                if (DateTime.Now > fim)
                    return false;
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        private static T Controle<T>(Control raiz, string texto) where T : Control
        {
            // Depth-first search for the first control of type T with the given text, or null; the
            // type filter matters where a label and a button share text, such as Tipo de porta in
            // Telemetria, or a check box and a button, such as Confirmado in Janela.
            foreach (Control c in raiz.Controls)
            {
                if (c is T && c.Text == texto)
                    return (T)c;
                T achado = Controle<T>(c, texto);
                if (achado != null)
                    return achado;
            }
            return null;
        }

        private static void Clica(Control raiz, string texto)
        {
            // A missing button gives null and then a NullReferenceException on the click.
            Controle<Button>(raiz, texto).PerformClick();
        }

        private void Responde(string resposta, TextBox caixa)
        {
            // Sends the reply with CR LF and waits until the box holds it without them, which
            // Mostra's trimming provides.
            mote.Envia(resposta + "\r\n");
            Assert.True(Espera(() => caixa.Text == resposta), caixa.Text);
        }

        private void EsperaNoLog(string texto)
        {
            Assert.True(Espera(() => janela.txtLog.Text.Contains(texto)), janela.txtLog.Text);
        }

        private static bool CRCDoModulador(byte[] quadro)
        {
            // Compares Utils.calculaCRC(quadro, 2, length - 2) with the last two bytes read low
            // byte first: a frame ending 34 12 must give 0x1234.
            return Utils.calculaCRC(ref quadro, 2, quadro.Length - 2) == (quadro[quadro.Length - 2] | quadro[quadro.Length - 1] << 8);
        }

        [Fact]
        public void ConectaRecebeEDesconecta()
        {
            // The constructor's connection has disabled Conectar; text from the MOTE port is
            // logged as text and from MOTE CMD as spaced hex, OK showing as 4F 4B.
            Assert.False(janela.btnConectar.Enabled);
            mote.Envia("OLA MOTE");
            EsperaNoLog("RX: OLA MOTE");
            moteCMD.Envia("OK");
            EsperaNoLog("RX: 4F 4B");
            Clica(janela, "Desconectar");
            Assert.Null(janela.serialMOTE);
            Assert.True(janela.btnConectar.Enabled);

            janela.cbMOTE.Text = "/dev/porta_inexistente";
            // MessageBox.Show holds the click, so a timer closes every open form other than the
            // window to let it return; the state must then be fully disconnected.
            System.Windows.Forms.Timer fechaMensagem = new System.Windows.Forms.Timer();
            fechaMensagem.Interval = 100;
            fechaMensagem.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != janela).ToList().ForEach(f => f.Close());
            fechaMensagem.Start();
            Clica(janela, "Conectar");
            fechaMensagem.Stop();
            Assert.Null(janela.serialMOTE);
            Assert.True(janela.btnConectar.Enabled);
            Assert.False(janela.painelComandos.Enabled);
        }

        [Fact]
        public void Utils_CRCEInteiros()
        {
            byte[] quadro = { 0x01, 0x06, 0x55, 0x03, 0x00, 0x00 };
            // preencheCRC fills in the frame's CRC and comparaCRC accepts it until byte 3 changes;
            // toByte and toInt round-trip a negative number at offset 2.
            Utils.preencheCRC(ref quadro);
            Assert.True(Utils.comparaCRC(ref quadro));
            quadro[3] = 0x04;
            Assert.False(Utils.comparaCRC(ref quadro));

            byte[] dados = new byte[8];
            Utils.toByte(ref dados, -123456789, 2);
            Assert.Equal(-123456789, Utils.toInt(ref dados, 2));
        }

        [Fact]
        public void ConfiguracaoLoRaWAN()
        {
            janela.txtValor.Text = "3";
            Clica(janela, "DR");
            // Frames to the MOTE start with 01 and a length byte equal to the whole frame length,
            // 6 here, then the command and its arguments.
            Assert.Equal(new byte[] { 0x01, 0x06, 0x55, 0x03, 0x00, 0x00 }, mote.Recebe(6));
            EsperaNoLog("TX: ");
        }

        [Fact]
        public void PadroesEResets()
        {
            Clica(janela, "Reset Fcnt");
            Assert.Equal(new byte[] { 0x01, 0x05, 0x3E, 0x00, 0x00 }, mote.Recebe(5));
        }

        [Fact]
        public void LeituraDeParametros()
        {
            Clica(janela, "Ler LoRaWAN");
            Assert.Equal(new byte[] { 0x01, 0x05, 0x20, 0x00, 0x00 }, mote.Recebe(5));
            // A reply sent with no flag raised reaches only the log.
            mote.Envia("P DR=3\r\n");
            EsperaNoLog("RX: P DR=3");
        }

        [Fact]
        public void VersaoDoFirmware()
        {
            Clica(janela, "Versão FW");
            Assert.Equal(new byte[] { 0x01, 0x05, 0xFA, 0x00, 0x00 }, mote.Recebe(5));
            Responde("FW 2.1", janela.txtVersaoFW);
        }

        [Fact]
        public void ModuloAT()
        {
            janela.txtAT.Text = "AT+JOIN";
            Clica(janela, "Enviar AT");
            Assert.Equal("AT+JOIN\r\n", mote.RecebeTexto(9));
            Clica(janela, "Chaves");
            Assert.Equal("AT+KEYS?\r\n", mote.RecebeTexto(10));
            Responde("+KEYS: DEVEUI=01", janela.txtChaves);
            janela.txtPino.Text = "2";
            Clica(janela, "Ler pino");
            Assert.Equal("AT+PIN=2?\r\n", mote.RecebeTexto(11));
            Responde("+PIN: 2=1", janela.txtLePino);
        }

        [Fact]
        public void RespostaSemFlagSoNoLogEFlagLimpaDepoisDaResposta()
        {
            mote.Envia("+SEM FLAG\r\n");
            EsperaNoLog("RX: +SEM FLAG");
            Clica(janela, "Módulo");
            Assert.Equal("AT+MODULE?\r\n", mote.RecebeTexto(12));
            Responde("+MODULE: X", janela.txtModulo);
            // The flag raised by the Módulo button is cleared by its reply, so a later + line
            // leaves the box unchanged and the other reply boxes stay empty.
            Assert.Equal(0, janela.serialMOTE.GETLORAWANMODULE);
            mote.Envia("+DEPOIS\r\n");
            EsperaNoLog("RX: +DEPOIS");
            Assert.Equal("+MODULE: X", janela.txtModulo.Text);
            Assert.All(new[] { janela.txtChaves, janela.txtRecepcao, janela.txtRF, janela.txtLePino, janela.txtVersaoFW },
                caixa => Assert.Equal("", caixa.Text));
        }

        [Fact]
        public void AcionaPino()
        {
            janela.txtPino.Text = "2";
            janela.txtValor.Text = "1";
            Clica(janela, "Acionar pino (Valor)");
            Assert.Equal(new byte[] { 0x01, 0x07, 0x42, 0x02, 0x01, 0x00, 0x00 }, mote.Recebe(7));
        }

        [Fact]
        public void UplinkESerialTransparente()
        {
            janela.txtMensagem.Text = "A1B2";
            janela.txtPorta.Text = "5";
            janela.txtTentativas.Text = "3";
            janela.chkConfirmado.Checked = true;
            Clica(janela, "Transmitir");
            // Payload A1B2 follows port 5, confirmed 1 and 3 tries; the transparent-serial text
            // goes out as its ASCII bytes followed by two more.
            Assert.Equal(new byte[] { 0x01, 0x0A, 0xE0, 0x05, 0x01, 0x03, 0xA1, 0xB2, 0xFF, 0xFF }, mote.Recebe(10));
            janela.txtTransparente.Text = "oi";
            Clica(janela, "Enviar");
            Assert.Equal(new byte[] { 0x6F, 0x69, 0x00, 0x00 }, mote.Recebe(4));
        }

        [Fact]
        public void Portadora()
        {
            Clica(janela, "Liga portadora");
            Assert.Equal(new byte[] { 0x01, 0x0B, 0x11, 0x36, 0xB1, 0x77, 0x00, 0x0A, 0x0E, 0x00, 0x00 }, mote.Recebe(11));
            Clica(janela, "Desliga portadora");
            Assert.Equal(new byte[] { 0x01, 0x05, 0x10, 0x00, 0x00 }, mote.Recebe(5));
        }

        [Fact]
        public void Telemetria()
        {
            Clica(janela, "Telemetria");
            Telemetria telemetria = janela.telemetria;
            Assert.True(telemetria.Visible);
            telemetria.txtNS.Text = "11223344";
            telemetria.txtPorta.Text = "2";
            telemetria.txtTipo.Text = "5";
            Clica(telemetria, "Tipo de porta");
            // Telemetry frames start with AA and the frame length, then the NS; the port type
            // command carries type 5 before port 2, and Ler tipo sends 64 in its place.
            Assert.Equal(new byte[] { 0xAA, 0x0A, 0x11, 0x22, 0x33, 0x44, 0x05, 0x02, 0x00, 0x00 }, mote.Recebe(10));
            Clica(telemetria, "Ler tipo");
            Assert.Equal(new byte[] { 0xAA, 0x0A, 0x11, 0x22, 0x33, 0x44, 0x64, 0x02, 0x00, 0x00 }, mote.Recebe(10));
            mote.Envia(0xAA, 0x0B, 0x11, 0x22, 0x33, 0x44, 0x64, 0x02, 0x05, 0x00, 0x00);
            // The reply is shown whole as uppercase hex, header and trailing bytes included.
            Assert.True(Espera(() => telemetria.txtTipoLido.Text == "AA0B11223344640205" + "0000"));
        }

        /// <summary>
        /// Three records decoding to 7, 21 and 5 bytes, 33 in all.
        /// </summary>
        private static readonly string[] registrosHEX = { ":020000040000FA", ":10000000000102030405060708090A0B0C0D0E0F78", ":00000001FF" };

        //Envia um HEX de três registros; o dispositivo confirma cada um com o status dado para ele
        private void EnviaFirmware(byte[] status, int esperados)
        {
            janela.txtArquivo.Text = Path.GetTempFileName();
            File.WriteAllLines(janela.txtArquivo.Text, registrosHEX);
            List<byte[]> quadros = new List<byte[]>();
            int total = 0;
            DateTime limite = DateTime.Now.AddSeconds(10);
            // A 10 ms timer plays the MOTE during the upload; it runs because the upload's wait
            // loop pumps events.
            System.Windows.Forms.Timer confirma = new System.Windows.Forms.Timer();
            confirma.Interval = 10;
            confirma.Tick += (s, e) =>
            {
                if (DateTime.Now > limite)
                    janela.FinalizaConexao(); //sem resposta a Janela esperaria para sempre
                byte[] quadro = mote.Le();
                if (quadro.Length == 0)
                    return;
                quadros.Add(quadro);
                // Byte 15 holds the record length plus 5, so the running total grows 7, 28, 33 and
                // is echoed high byte first after the status for that record.
                total += quadro[15] - 5;
                mote.Envia(0x01, 0x09, 0xFC, 0x00, status[quadros.Count - 1], (byte)(total >> 8), (byte)total, 0x00, 0x00);
            };
            confirma.Start();
            // Returns only when the upload finishes, fails or is ended by the time-limit
            // disconnect.
            Clica(janela, "Enviar FW");
            confirma.Stop();
            File.Delete(janela.txtArquivo.Text);
            Assert.Equal(esperados, quadros.Count);
            for (int i = 0; i < esperados; i++)
            {
                // Each frame is 14 bytes longer than byte 15 says and carries the decoded record
                // from byte 17: the 7-byte record arrives in a 26-byte frame.
                Assert.Equal(14 + quadros[i][15], quadros[i].Length);
                Assert.Equal(Janela.StringToByteArray(registrosHEX[i].Substring(1)), quadros[i].Skip(17).Take(quadros[i][15] - 5));
            }
        }

        [Fact]
        public void EnviaFirmwareETrocaBanco()
        {
            EnviaFirmware(new byte[] { 0, 0, 0 }, 3);
            EsperaNoLog("FW enviado: 33 bytes");
            Clica(janela, "Trocar banco");
            // The Trocar banco frame puts the CRC of all 33 record bytes at bytes 18 and 19, high
            // byte first.
            byte[] quadro = mote.Recebe(26);
            byte[] registros = Janela.StringToByteArray(string.Concat(registrosHEX).Replace(":", ""));
            Assert.Equal(Utils.calculaCRC(ref registros, 0, registros.Length), quadro[18] << 8 | quadro[19]);
        }

        [Fact]
        public void ConfirmacaoComStatusDeErroParaOEnvio()
        {
            // Record 2 is rejected, so record 3 is never sent and the log names the record and the
            // value that stopped it.
            EnviaFirmware(new byte[] { 0, 3, 0 }, 2);
            EsperaNoLog("Erro no registro 2: aguarda_ack = 5");
        }

        [Fact]
        public void ReleDaJiga()
        {
            // Setting Checked fires CheckedChanged, which sends the frame switching relay 3 on to
            // the MOTE port.
            Controle<CheckBox>(janela, "915 MHz").Checked = true;
            Assert.Equal(new byte[] { 0x55, 0x55, 0x04, 0x03, 0x01, 0x00, 0x00 }, mote.Recebe(7));
        }

        [Fact]
        public void RSSIAssinadoNoModulador()
        {
            // The RSSI frame goes out on MOTE CMD and must pass the modulator CRC check.
            Clica(janela, "RSSI");
            Assert.True(CRCDoModulador(moteCMD.Recebe(26)));
            Assert.Equal(1, janela.RSSIcountEnd);
        }

        [Fact]
        public void CalibracaoComGeradorEModulador()
        {
            // TLI 0 and 1 are marked passed beforehand, so each run ends with one message box for
            // TLI 2 and one for TLI 3.
            janela.CalibOk_TLI0 = janela.CalibOk_TLI1 = 1;
            int mensagens = 0;
            System.Windows.Forms.Timer fechaMensagem = new System.Windows.Forms.Timer();
            fechaMensagem.Interval = 100;
            // Message boxes block, so the timer closes every form except the window and counts
            // them.
            fechaMensagem.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != janela).ToList().ForEach(f => { f.Close(); mensagens++; });
            //O modulador responde a cada quadro; se a calibração não termina, segue enviando para destravar a Janela
            bool fim = false, travou = false;
            // MaxValue keeps the modulator thread from sending unrequested replies until a run
            // sets a real limit; sending past that limit marks travou.
            DateTime limite = DateTime.MaxValue;
            Thread modulador = new Thread(() =>
            {
                while (!fim)
                {
                    travou |= DateTime.Now > limite;
                    if (moteCMD.Le().Length > 0 || DateTime.Now > limite)
                        moteCMD.Envia("OK");
                    Thread.Sleep(10);
                }
            });
            // passo_gerador is written by reflection to jump a run near its end and read to watch
            // a run reach step 2.
            FieldInfo passo = typeof(Serial).GetField("passo_gerador", BindingFlags.NonPublic | BindingFlags.Instance);
            Clica(janela, "Calibrar");
            try
            {
                // The first step tunes the generator with a 16-character command and sends a
                // CRC-checked frame to MOTE CMD.
                Assert.Equal(":CFRQ 902660KHZ\n", gerador.RecebeTexto(16));
                Assert.True(CRCDoModulador(moteCMD.Recebe(26)));
                modulador.Start();
                fechaMensagem.Start();
                //Vai ao fim da calibração duas vezes, a segunda depois de conectar de novo
                for (int vez = 1; vez <= 2; vez++)
                {
                    if (vez == 2)
                    {
                        Clica(janela, "Desconectar");
                        Clica(janela, "Conectar");
                        janela.fimCalibra = 0;
                        Clica(janela, "Calibrar");
                    }
                    limite = DateTime.Now.AddSeconds(10);
                    // Setting step 68 moves the run to its last steps, answered by the modulator
                    // thread.
                    passo.SetValue(janela.serialMOTECMD, 68);
                    Assert.True(Espera(() => janela.fimCalibra == 1));
                    Assert.False(travou);
                    Assert.Equal(2 * vez, mensagens); //TLI 2 e TLI 3 reprovados
                }
                //Desconectar no meio da calibração: o passo seguinte acha a porta do gerador fechada
                Clica(janela, "Calibrar");
                // Kept because disconnecting nulls serialMOTECMD while the step is still read from
                // this object.
                Serial calibracao = janela.serialMOTECMD;
                Assert.True(Espera(() => (int)passo.GetValue(calibracao) == 2));
                Clica(janela, "Desconectar");
                // The fifth message comes from the step that finds the generator port closed.
                Assert.True(Espera(() => mensagens == 5));
            }
            finally
            {
                // Stops the modulator thread, the message closer and Serial's static myTimer,
                // found by reflection, so nothing from this test keeps running into the next one.
                fim = true;
                if (modulador.IsAlive)
                    modulador.Join();
                fechaMensagem.Stop();
                ((System.Windows.Forms.Timer)typeof(Serial).GetField("myTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Stop();
            }
        }
    }
}
