/*
 * Wraps one SerialPort that sends command frames to a LoRaWAN device, a signal generator and a
 * modulator, shows the traffic in the Janela window, and passes replies on to Janela and its
 * telemetry object. Most senders build a fixed or assembled byte frame and hand it to enviaSerial,
 * which logs it, writes it and tears the connection down if the write fails; a few write to the
 * port directly instead. Replies arrive in DataReceivedHandler, which chooses a handler from
 * public request flags that callers set before a query and that the handler clears once it has
 * consumed the reply. Auto-calibration runs from a static Forms timer that alternates between
 * retuning the generator and sending a MAC-signed packet through comando_var. Firmware transfer
 * can wrap each line in the device frame and then uses a one-shot System.Timers.Timer to set a
 * flag in Janela.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Timers;

namespace SW_MOTE
{
    public class Serial
    {
        //LIB_USB_TST
        [DllImport("LibCripto.dll", EntryPoint = "XTEADecrypt", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XTEADecrypt(byte[] mem_in, UInt32[] chave);

        /// <summary>
        /// Native cdecl entry point in LibCripto.dll. Calcula_MAC calls it with its 8-byte chaining
        /// buffer and the four-word key.
        /// </summary>
        [DllImport("LibCripto.dll", EntryPoint = "XTEAEncrypt", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XTEAEncrypt(byte[] mem_in, UInt32[] chave);

        public int xtalOK = 0;
        
        /// <summary>
        /// Calibration sweep state. AutoCal resets these three fields and AutoCalTimer changes them
        /// on each tick: passo_gerador counts ticks, dif_gerador is the current offset in kHz and
        /// freq_gerador is the last frequency sent to the generator.
        /// </summary>
        private int passo_gerador = 0;
        private int dif_gerador = 200;
        private Int64 freq_gerador = 902450;
        /// <summary>
        /// Its low 32 bits are copied into bytes 5 to 8 of the calibration and RSSI packets, so
        /// they also feed the MAC.
        /// </summary>
        private UInt64 hDisplay = 0;
        /// <summary>
        /// Four 32-bit words used as the key for Calcula_MAC in AutoCalTimer and RSSI.
        /// </summary>
        private UInt32[] MKEYMilevex = { 0x00000000, 0x00000000, 0x00000000, 0x00000000 };
        private int xtalCount = 0;

        /// <summary>
        /// Static, so one Forms timer is shared by all Serial instances. It ticks on the UI thread,
        /// which means a Sleep inside its handler blocks the window.
        /// </summary>
        private static System.Windows.Forms.Timer myTimer = new System.Windows.Forms.Timer();
        private static System.Windows.Forms.Timer myTimer2 = new System.Windows.Forms.Timer();
        /// <summary>
        /// Holds the handler last attached to myTimer, so AutoCal can detach it before it attaches
        /// a new one.
        /// </summary>
        private static EventHandler myTimerTick;
        private static bool exitFlag = false;

        System.IO.Ports.SerialPort serial;
        Janela janela;
        Telemetria telemetria;
        /// <summary>
        /// Public request flags. Before a query is sent, one is set to 1. DataReceivedHandler
        /// checks several of them in a fixed order to decide where the next reply goes, and it
        /// clears the one it used.
        /// </summary>
        public byte LeituraLorawan = 0;
        public byte GETLORAWANKEYS = 0;
        public byte GETLORAWANRX = 0;
        public byte GETLORAWANRF = 0;
        public byte GETLORAWANMODULE = 0;
        public byte READPIN = 0;
        public byte GETFWVERSION = 0;
        public byte GETDEVEUI = 0;
        public byte GETAPPEUI = 0;
        public byte GETAPPKEY = 0;
        public byte GETNWKSKEY = 0;
        public byte GETAPPSKEY = 0;
        public byte GETDEVADDR = 0;
        public byte GETNSLORREVIO = 0;
        public byte LERTIPOPORTA = 0;
        public byte LeituraLoramac = 0;
        public byte[] OldDevEUI = new byte[16];
        public byte[] NewDevEUI;
 
        public bool sincronismo = false;
        private int leitura;
        private int leituraRele;
        public bool RxFlag = false;

        /// <summary>
        /// Peer Serial objects passed in by AutoCal, RSSI and IniciaSerialTele. AutoCalTimer writes
        /// frequency commands through serialgerador's port.
        /// </summary>
        private Serial serialgerador;
        private Serial serialMOTE;
        private Serial serialMOTECMD;

        /// <summary>
        /// Status codes used in the 0x55 0x55 frames. ValidaID sends Xtal, which has the value 7.
        /// </summary>
        private enum STATUS
        {
            LEITURA = 1,
            CALIBRA = 2,
            ATENUADOR = 3,
            GANHO = 4,
            SET_ID = 5,
            PARAM = 6,
            Xtal = 7,
            VALOR_IO = 8,
            VALOR_AD = 9
        };

        /// <summary>
        /// Counter placed little-endian in bytes 1 to 4 of the calibration and RSSI packets.
        /// AutoCalTimer recomputes it from the clock on every tick, while RSSI uses whatever value
        /// was left last and then increments it.
        /// </summary>
        private ulong sequencial = 0;
        public System.Timers.Timer aTimer;
        /// <summary>
        /// The field keeps the port reference it is given, so if the caller later reassigns its
        /// variable, this object does not follow. Any exception from subscribing, for example when
        /// s is null, is swallowed, and the object is left without a receive handler.
        /// </summary>
        public Serial(ref System.IO.Ports.SerialPort s, Janela j, Telemetria t)
        {
            serial = s; janela = j; telemetria = t;
            try
            {
                serial.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Central sender. It returns false and writes nothing if the port is null or closed. Both
        /// the TX log line and the write sit in the same try block. If either throws, the port is
        /// disposed, the field is set to null, Janela is told the connection has ended and an error
        /// box is shown. After that, this method returns false until SetSerial supplies a port.
        /// </summary>
        private bool enviaSerial(ref byte[] dados)
        {
            if (serial != null && serial.IsOpen == true)
            {
                try
                {
                    // The bytes are turned into a hex string and then back into characters, so the
                    // log shows the raw bytes as text.
                    janela.SetText("TX: " + HexStringToString(Janela.ByteArrayToString(dados)) + "\n", Color.Blue);
                    serial.Write(dados, 0, dados.Length);                  
                    return true;
                }
                catch (Exception error)
                {
                    Console.WriteLine("Erro = " + error.Message);
                    try
                    {
                        serial.Dispose();
                    }
                    catch (Exception)
                    {

                    }
                    serial = null;
                    janela.FinalizaConexao();
                    MessageBox.Show("JIGA desconectada.", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Only the port given to the constructor has DataReceivedHandler attached. This method
        /// swaps the port used for sending but does not subscribe to the new port.
        /// </summary>
        public void SetSerial(ref System.IO.Ports.SerialPort s)
        {
            serial = s;
        }
        /// <summary>
        /// Device frame layout used by most senders: 0x01, the total frame length in bytes, a
        /// command byte, its arguments, and two zero bytes. Here that is command 0x27 with argument
        /// 0, while Config_OTAA sends the same command with 1.
        /// </summary>
        public void Config_ABP()
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x27, 0x00, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void Config_OTAA()
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x27, 0x01, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void Config_DevEUI()
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x61, 0x00, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        /// <summary>
        /// Sets LeituraLorawan before sending, so that DataReceivedHandler can recognise the reply.
        /// Get_Lorawan does the same thing with a command byte chosen by the caller.
        /// </summary>
        public void Ler_Parametros_Lorawan()
        {
            LeituraLorawan = 1;
            byte[] pkg = new byte[] { 0x01, 0x05, 0x20, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        /// <summary>
        /// Seven-byte frame: the length byte 0x07 covers the pin and aux arguments and the two
        /// trailing zeros.
        /// </summary>
        public void Aciona_Pino(byte pino, byte aux)
        {
            byte[] pkg = new byte[] { 0x01, 0x07, 0x42, pino, aux, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void Confirma_pacote(byte status)
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x56, status, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void Configura_Numero_Ack(byte tentativas)
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x58, tentativas, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void Get_Lorawan(byte aux)
        {
            LeituraLorawan = 1;
            byte[] pkg = new byte[] { 0x01, 0x05, aux, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void KeepAlive(byte status)
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x57, status, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        
        /// <summary>
        /// The frame length is the total of the five field lengths plus 5, which covers the 3-byte
        /// header and the 0xFF 0xFF end. The fields are copied in this order: DevAddr, AppSKey,
        /// Freq, DR, then NwkSKey. This order differs from the parameter order, and each offset is
        /// the running total of the lengths copied before it.
        /// </summary>
        public void Atualizador_FW(byte[] DevAddr_Update, byte[] AppSKey_Update, byte[] NwkSKey_Update, byte[] Freq_Update, byte[] DR_Update)
        {
            byte size = (byte)(DevAddr_Update.Length + AppSKey_Update.Length +
                NwkSKey_Update.Length + Freq_Update.Length + DR_Update.Length + 5);
            byte[] headerFW = new byte[] { 0x01, size, 0xF3 };
            byte[] bytesEnd = new byte[] { 0xFF, 0xFF };
            byte[] pkg = new byte[size];
            Array.Copy(headerFW, 0, pkg, 0, headerFW.Length);
            Array.Copy(DevAddr_Update, 0, pkg, headerFW.Length, DevAddr_Update.Length);
            Array.Copy(AppSKey_Update, 0, pkg, headerFW.Length + DevAddr_Update.Length, AppSKey_Update.Length);
            Array.Copy(Freq_Update, 0, pkg, headerFW.Length + DevAddr_Update.Length + AppSKey_Update.Length,
                Freq_Update.Length);
            Array.Copy(DR_Update, 0, pkg, headerFW.Length + DevAddr_Update.Length + AppSKey_Update.Length + Freq_Update.Length, DR_Update.Length);
            Array.Copy(NwkSKey_Update, 0, pkg, headerFW.Length + DevAddr_Update.Length + AppSKey_Update.Length + Freq_Update.Length + DR_Update.Length, NwkSKey_Update.Length);
            Array.Copy(bytesEnd, 0, pkg, headerFW.Length + DevAddr_Update.Length + AppSKey_Update.Length + Freq_Update.Length + DR_Update.Length + NwkSKey_Update.Length, bytesEnd.Length);
            enviaSerial(ref pkg);
        }

        /// <summary>
        /// Same length rule as the other frames: the message plus the 6-byte header plus the 2 end
        /// bytes gives mensagem.Length + 8. It writes straight to the port and does not go through
        /// enviaSerial, so nothing is logged and write exceptions reach the caller.
        /// </summary>
        public void TransmitComand(byte[] mensagem, byte porta, byte confirmado, byte tentativas)
        {
            //Montagem do Header
            byte size = (byte)(mensagem.Length + 8);
            byte[] header = new byte[] { 0x01, size, 0xE0, porta, confirmado, tentativas };
            //Bytes finais
            byte[] bytesEnd = new byte[] { 0xFF, 0xFF };

            //Copia para o Pacote a ser enviado para a serial
            byte[] pkg = new byte[header.Length + mensagem.Length + bytesEnd.Length];
            Array.Copy(header, 0, pkg, 0, header.Length);
            Array.Copy(mensagem, 0, pkg, header.Length, mensagem.Length);
            Array.Copy(bytesEnd, 0, pkg, header.Length + mensagem.Length, bytesEnd.Length);
            serial.Write(pkg, 0, pkg.Length);
        }

        // Lorawan Module
        public void Lorawan_AT(byte[] pkg)
        {
            enviaSerial(ref pkg);
        }

        /// <summary>
        /// Sets LeituraLoramac before sending command 0x30. The reply handler does not test this
        /// flag.
        /// </summary>
        public void Ler_Parametros_Loramac()
        {
            LeituraLoramac = 1;
            byte[] pkg = new byte[] { 0x01, 0x05, 0x30, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void Reset_Mote()
        {
            byte[] pkg = new byte[] { 0x01, 0x05, 0xFF, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }

        public void Reset_Fcnt()
        {
            byte[] pkg = new byte[] { 0x01, 0x05, 0x3E, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }

        public void Default_Lorawan()
        {
            byte[] pkg = new byte[] { 0x01, 0x05, 0x2F, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void Default_Loramac()
        {
            byte[] pkg = new byte[] { 0x01, 0x05, 0x3F, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void Default_LoraInit()
        {
            byte[] pkg = new byte[] { 0x01, 0x05, 0x5F, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void LigaPortadora()
        {
            // The length byte 0x0B equals the 11 bytes of this fixed frame. The bytes between the
            // command and the trailing zeros are fixed arguments.
            byte[] pkg = new byte[] { 0x01, 0x0B, 0x11, 0x36, 0xB1, 0x77, 0x00, 0x0A, 0x0E, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void DesligaPortadora()
        {
            byte[] pkg = new byte[] { 0x01, 0x05, 0x10, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void TrocaClasse(byte Aux)
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x53, Aux, 0x00, 0x00 }; //0=CLASSB; 
            enviaSerial(ref pkg);
        }
        public void TrocaCanal(byte Aux)
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x36, Aux, 0x00, 0x00 }; //0=CANAL_US; 1=CANAL_AU;
            enviaSerial(ref pkg);
        }
        public void TrocaDR(byte Aux)
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x55, Aux, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        public void ADRoff(byte Aux)
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x54, Aux, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }
        
        public void DebugSerial(byte Aux)
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0xDB, Aux, 0x00, 0x00 }; // DEBUG_LORAWAN
            enviaSerial(ref pkg);
        }

        //Botão que envia comando "TLM_DT" relacionados ao Duty Cycle para Carga Útil
        public void TLM_App_DutyCycle(byte[] NSLorrevio, byte[] Porta, byte[] Tempo)
        {
            byte[] header = new byte[] { 0xAA, 0x0E };
            byte[] bytesEnd = new byte[2];
            byte[] TLM = new byte[] { 0x61 };
            byte[] pkg = new byte[header.Length + NSLorrevio.Length + TLM.Length + Porta.Length + Tempo.Length + bytesEnd.Length];

            Array.Copy(header, 0, pkg, 0, header.Length);
            Array.Copy(NSLorrevio, 0, pkg, header.Length, NSLorrevio.Length);
            Array.Copy(TLM, 0, pkg, header.Length + NSLorrevio.Length, TLM.Length);
            Array.Copy(Porta, 0, pkg, header.Length + NSLorrevio.Length + TLM.Length, Porta.Length);
            Array.Copy(Tempo, 0, pkg, header.Length + NSLorrevio.Length + Porta.Length + TLM.Length, Tempo.Length);
            Array.Copy(bytesEnd, 0, pkg, header.Length + NSLorrevio.Length + Porta.Length + TLM.Length + Tempo.Length, bytesEnd.Length);

            enviaSerial(ref pkg);
        }

        //Botão que envia comando "TLM_TP" relacionados ao Tipo de Porta para Carga Útil
        public void TLM_TipoPorta(byte[] NSLorrevio, byte[] Porta, byte[] TipoPorta)
        {
            byte[] header = new byte[] { 0xAA, 0x0A };
            byte[] bytesEnd = new byte[2];
            byte[] pkg = new byte[header.Length + NSLorrevio.Length + TipoPorta.Length + Porta.Length + bytesEnd.Length];

            Array.Copy(header, 0, pkg, 0, header.Length);
            Array.Copy(NSLorrevio, 0, pkg, header.Length, NSLorrevio.Length);
            Array.Copy(TipoPorta, 0, pkg, header.Length + NSLorrevio.Length, TipoPorta.Length);
            Array.Copy(Porta, 0, pkg, header.Length + NSLorrevio.Length + TipoPorta.Length, Porta.Length);
            Array.Copy(bytesEnd, 0, pkg, header.Length + NSLorrevio.Length + Porta.Length + TipoPorta.Length, bytesEnd.Length);

            enviaSerial(ref pkg);
        }

        //Botão que envia comando "TLM_HP" relacionados ao habilitar as portas para Carga Útil
        public void TLM_HabilitaPorta(byte[] NSLorrevio, byte[] Porta)
        {
            byte[] header = new byte[] { 0xAA, 0x0A };
            byte[] bytesEnd = new byte[2];
            byte[] TLM = new byte[] { 0x65 };
            byte[] pkg = new byte[header.Length + NSLorrevio.Length + TLM.Length + Porta.Length + bytesEnd.Length];

            Array.Copy(header, 0, pkg, 0, header.Length);
            Array.Copy(NSLorrevio, 0, pkg, header.Length, NSLorrevio.Length);
            Array.Copy(TLM, 0, pkg, header.Length + NSLorrevio.Length, TLM.Length);
            Array.Copy(Porta, 0, pkg, header.Length + NSLorrevio.Length + TLM.Length, Porta.Length);
            Array.Copy(bytesEnd, 0, pkg, header.Length + NSLorrevio.Length + Porta.Length + TLM.Length, bytesEnd.Length);

            enviaSerial(ref pkg);
        }

        //Botão que envia comando "TLM_DP" relacionados ao desabilitar as portas para Carga Útil
        public void TLM_DesabilitaPorta(byte[] NSLorrevio, byte[] Porta)
        {
            byte[] header = new byte[] { 0xAA, 0x0A };
            byte[] bytesEnd = new byte[2];
            byte[] TLM = new byte[] { 0x66 };
            byte[] pkg = new byte[header.Length + NSLorrevio.Length + TLM.Length + Porta.Length + bytesEnd.Length];

            Array.Copy(header, 0, pkg, 0, header.Length);
            Array.Copy(NSLorrevio, 0, pkg, header.Length, NSLorrevio.Length);
            Array.Copy(TLM, 0, pkg, header.Length + NSLorrevio.Length, TLM.Length);
            Array.Copy(Porta, 0, pkg, header.Length + NSLorrevio.Length + TLM.Length, Porta.Length);
            Array.Copy(bytesEnd, 0, pkg, header.Length + NSLorrevio.Length + Porta.Length + TLM.Length, bytesEnd.Length);

            enviaSerial(ref pkg);
        }

        //Botão que envia comando "TLM_LP" relacionados há ler o tipo das portas para Carga Útil
        public void TLM_LerTipoPorta(byte[] NSLorrevio, byte[] Porta)
        {
            byte[] header = new byte[] { 0xAA, 0x0A };
            byte[] bytesEnd = new byte[2];
            byte[] TLM = new byte[] { 0x64 };
            byte[] pkg = new byte[header.Length + NSLorrevio.Length + Porta.Length + TLM.Length + bytesEnd.Length];

            Array.Copy(header, 0, pkg, 0, header.Length);
            Array.Copy(NSLorrevio, 0, pkg, header.Length, NSLorrevio.Length);
            Array.Copy(TLM, 0, pkg, header.Length + NSLorrevio.Length, TLM.Length);
            Array.Copy(Porta, 0, pkg, header.Length + NSLorrevio.Length + TLM.Length, Porta.Length);
            Array.Copy(bytesEnd, 0, pkg, header.Length + NSLorrevio.Length + Porta.Length + TLM.Length, bytesEnd.Length);

            enviaSerial(ref pkg);
        }

        //Botão que envia comando "TLM_SM" relacionados há solicitar uma medição para Carga Útil
        public void TLM_SolicitaMedida(byte[] NSLorrevio, byte[] Porta)
        {
            byte[] header = new byte[] { 0xAA, 0x0A };
            byte[] bytesEnd = new byte[2];
            byte[] TLM = new byte[] { 0x6A };
            byte[] pkg = new byte[header.Length + NSLorrevio.Length + TLM.Length + Porta.Length + bytesEnd.Length];

            Array.Copy(header, 0, pkg, 0, header.Length);
            Array.Copy(NSLorrevio, 0, pkg, header.Length, NSLorrevio.Length);
            Array.Copy(TLM, 0, pkg, header.Length + NSLorrevio.Length, TLM.Length);
            Array.Copy(Porta, 0, pkg, header.Length + NSLorrevio.Length + TLM.Length, Porta.Length);
            Array.Copy(bytesEnd, 0, pkg, header.Length + NSLorrevio.Length + Porta.Length + TLM.Length, bytesEnd.Length);

            enviaSerial(ref pkg);
        }

        /// <summary>
        /// Device frame with command 0xEA. The fixed length byte 0x09 matches the total only when
        /// NSLorrevio is 4 bytes long, because 3 header bytes plus 4 plus 2 end bytes makes 9.
        /// </summary>
        public void Grava_NSLorrevio(byte[] NSLorrevio)
        {
            byte[] header = new byte[] { 0x01, 0x09 };
            byte[] bytesEnd = new byte[2];
            byte[] NS = new byte[] { 0xEA };
            byte[] pkg = new byte[header.Length + NS.Length + NSLorrevio.Length + bytesEnd.Length];

            Array.Copy(header, 0, pkg, 0, header.Length);
            Array.Copy(NS, 0, pkg, header.Length, NS.Length);
            Array.Copy(NSLorrevio, 0, pkg, header.Length + NS.Length, NSLorrevio.Length);
            Array.Copy(bytesEnd, 0, pkg, header.Length + NS.Length + NSLorrevio.Length, bytesEnd.Length);

            enviaSerial(ref pkg);
        }

        //Botão que envia comando "TLM_DEF" relacionados há colocar o Lorrevio em Default todas as configurações das portas e suas funções
        public void Default_TLM(byte[] NSLorrevio)
        {
            byte[] header = new byte[] { 0xAA, 0x09 };
            byte[] bytesEnd = new byte[2];
            byte[] TLM = new byte[] { 0x6F };
            byte[] pkg = new byte[header.Length + TLM.Length + NSLorrevio.Length + bytesEnd.Length];

            Array.Copy(header, 0, pkg, 0, header.Length);
            Array.Copy(NSLorrevio, 0, pkg, header.Length, NSLorrevio.Length);
            Array.Copy(TLM, 0, pkg, header.Length + NSLorrevio.Length, TLM.Length);
            Array.Copy(bytesEnd, 0, pkg, header.Length + TLM.Length + NSLorrevio.Length, bytesEnd.Length);

            enviaSerial(ref pkg);
        }

        //Botão para mandar dados em Caracteres pela Serial de Saída
        public void SerialTransparente(byte[] msg)
        {
            byte[] bytesEnd = new byte[2];
            byte[] pkg = (msg.Concat(bytesEnd)).ToArray();
            enviaSerial(ref pkg);
        }

        public void IniciaSerialTele(Serial serialMOTE)
        {
            this.serialMOTE = serialMOTE;
        }

        /// <summary>
        /// Starts a calibration sweep. The sweep state is reset and myTimer starts ticking every
        /// 200 ms into AutoCalTimer, which carries out the whole sequence and stops the timer once
        /// the step count passes 70.
        /// </summary>
        public void AutoCal(Serial serialgerador, Serial serialMOTE)
        {
            this.serialgerador = serialgerador;
            this.serialMOTE = serialMOTE;
            myTimer.Interval = 200;
            myTimer.Tick -= myTimerTick; //o timer é estático: só a calibração atual fica nele
            myTimerTick = new EventHandler(AutoCalTimer);
            myTimer.Tick += myTimerTick;
            passo_gerador = 0;
            dif_gerador = 200;
            freq_gerador = 902450;
            myTimer.Start();
        }

        /// <summary>
        /// Each tick advances passo_gerador. On odd steps the generator is retuned. On even steps a
        /// MAC-signed packet is sent to the modulator. Steps 1, 5, 9 and so on tune 902460 + dif
        /// kHz, while steps 3, 7, 11 and so on first shrink dif and then tune 902460 - dif. For
        /// example, step 1 gives 902660, step 3 shrinks dif to 175 and gives 902285, and step 5
        /// gives 902635.
        /// </summary>
        public void AutoCalTimer(Object myObject, EventArgs myEventArgs)
        {
            byte NUM_PKTS = 0xED;

            DateTime startDate = DateTime.Now;

            passo_gerador++;
            // Adds the month, day, hour, minute and second weighted as decimal digits, plus the
            // step count, so two ticks in the same second still differ by their step.
            sequencial = (UInt64)(startDate.Month * 10000000 + startDate.Day * 100000 + startDate.Hour * 10000 + startDate.Minute * 1000 + startDate.Second + passo_gerador);
            if ((passo_gerador & 1) == 1)
            {
                if ((passo_gerador & 2) == 2)
                {
                    // dif shrinks by 25 while it is above 80, then by 10, then by 5, and finally
                    // jumps to 0. Starting from 200 it goes 200, 175, 150, 125, 100, 75, 65, 55,
                    // 45, 35, 25, 15, 10, 5, 0, after which it stays at 0.
                    if (dif_gerador > 80)
                        dif_gerador -= 25;
                    else if (dif_gerador > 20)
                        dif_gerador -= 10;
                    else if (dif_gerador > 5)
                        dif_gerador -= 5;
                    else
                        dif_gerador = 0;

                    freq_gerador = 902460 - dif_gerador;
                }
                else
                    freq_gerador = 902460 + dif_gerador;

                try
                {
                    // The frequency command is written to the generator's port, not to this
                    // object's port. If the write fails, the timer stops, but the 500 ms sleep
                    // below still runs.
                    serialgerador.serial.Write(String.Format(":CFRQ {0}KHZ\n", freq_gerador));
                }
                catch (Exception)
                {
                    myTimer.Stop();
                    System.Windows.Forms.MessageBox.Show("A porta do gerador está fechada");
                }
                // Blocks the UI thread for half a second, because Forms timer ticks run on that
                // thread.
                System.Threading.Thread.Sleep(500);
            }
            else
            {
                // Packet layout: byte 0 is the packet type 0xED, bytes 1 to 4 are the sequence
                // number, bytes 5 to 8 are hDisplay, and bytes 9 to 16 are the MAC of bytes 1 to
                // 8. That gives 17 bytes for comando_var.
                int posicao = 0;
                byte[] pkt = new byte[256];
                pkt[posicao++] = NUM_PKTS;
                int posactive = posicao;
                pkt[posicao++] = (byte)(sequencial & 0xFF);
                pkt[posicao++] = (byte)((sequencial >> 8) & 0xFF);
                pkt[posicao++] = (byte)((sequencial >> 16) & 0xFF);
                pkt[posicao++] = (byte)((sequencial >> 24) & 0xFF);
                sequencial++;
                pkt[posicao++] = (byte)(hDisplay & 0xFF);
                pkt[posicao++] = (byte)((hDisplay >> 8) & 0xFF);
                pkt[posicao++] = (byte)((hDisplay >> 16) & 0xFF);
                pkt[posicao++] = (byte)((hDisplay >> 24) & 0xFF);

                byte[] min_buffer = new byte[8];
                byte[] mout_buffer = new byte[8];
                Array.Copy(pkt, posactive, min_buffer, 0, 8);
                Calcula_MAC(mout_buffer, min_buffer, MKEYMilevex, 8);


                Array.Copy(mout_buffer, 0, pkt, posicao, 8);
                posicao += 8;
                comando_var(pkt, posicao);

                // The first even step above 70 is step 72. At that step the sweep ends and
                // leftover input is drained.
                if (passo_gerador > 70)
                {
                    myTimer.Stop();
                    System.Threading.Thread.Sleep(200);
                    byte[] c2 = new byte[serial.BytesToRead];
                    if (c2.Length > 0) //no Mono, Read de 0 bytes espera para sempre
                        serial.Read(c2, 0, c2.Length);
                    int count = 0;
                    // Keeps draining while bytes keep arriving, in steps of 100 ms, for at most 50
                    // rounds, which is about 5 seconds.
                    while (serial.BytesToRead != 0 & count < 50)
                    {
                        System.Threading.Thread.Sleep(100);
                        c2 = new byte[serial.BytesToRead];
                        serial.Read(c2, 0, c2.Length);
                        count++;
                    }
                    
                    // The pass flags for the four TLI channels are read from Janela. Setting
                    // fimCalibra tells Janela that the sweep is over.
                    if (janela.CalibOk_TLI0 == 0)
                        System.Windows.Forms.MessageBox.Show("TLI 0 Reprovado");
                    if (janela.CalibOk_TLI1 == 0)
                        System.Windows.Forms.MessageBox.Show("TLI 1 Reprovado");
                    if (janela.CalibOk_TLI2 == 0)
                        System.Windows.Forms.MessageBox.Show("TLI 2 Reprovado");
                    if (janela.CalibOk_TLI3 == 0)
                        System.Windows.Forms.MessageBox.Show("TLI 3 Reprovado");
                    janela.fimCalibra = 1;
                }
            }
        }

        //Método para calibrar o Milevex
        public void comando_var(byte[] c1, int tam_cmd)
        {
            // Wraps c1 in the modulator frame: index 0 becomes the total length, index 1 is 0xC3,
            // index 2 is 2, index 3 gets the length including the CRC, then 0xF0 0xB4, the
            // payload, a 3, and a 2-byte CRC low byte first. With the 17-byte packet, k2 reaches
            // 24 before the CRC, index 3 becomes 26, and 26 bytes are written.
            byte[] cmd2 = new byte[256];
            int k2 = 0;
            uint crc;
            int i;
            uint packetSize;

            // An empty command sends nothing.
            if (tam_cmd == 0)
                return;

            cmd2[k2++] = 0x12;
            cmd2[k2++] = 0xC3;

            cmd2[k2++] = 2;
            // packetSize holds the index of the length byte, 3, and not a size. The byte at that
            // index is filled in once the payload has been copied.
            packetSize = (UInt32)k2;
            cmd2[k2++] = 0;
            cmd2[k2++] = 0xF0;
            cmd2[k2++] = 0xB4;
            cmd2[k2++] = c1[0];
            for (i = 1; i < tam_cmd; i++)
            {
                cmd2[k2++] = c1[i];
            }
            cmd2[k2++] = 3;
            cmd2[packetSize] = (byte)(k2 + 2);

            // Utils.calculaCRC is given start index 2 and k2. The CRC is therefore computed before
            // the two CRC bytes are appended and before index 0 is overwritten.
            crc = (UInt32)Utils.calculaCRC(ref cmd2, 2, k2);

            cmd2[k2++] = (byte)(crc & 0xFF);
            cmd2[k2++] = (byte)(crc >> 8);

            cmd2[0] = (byte)k2;
            try
            {
                serial.Write(cmd2, 0, k2);
            }
            catch (Exception)
            {
                myTimer.Stop();
                System.Windows.Forms.MessageBox.Show("A porta da moduladora está fechada");
            }

        }

        /// <summary>
        /// Chained MAC over 8-byte blocks. The output starts as eight 0xAF bytes, each input block
        /// is XORed into it, and XTEAEncrypt is called on the output buffer with the key after
        /// every block. nbytes should be a multiple of 8 and inbuf at least that long, because the
        /// inner loop always finishes a full block of 8.
        /// </summary>
        public void Calcula_MAC(byte[] outmac, byte[] inbuf, UInt32[] mchave, int nbytes) 
        {
            byte i;

            for (i = 0; i < 8; i++)
            {
                outmac[i] = 0xAF;
            }
            i = 0;

            while (i < nbytes)
            {
                do
                {
                    outmac[i & 7] ^= inbuf[i];
                    i++;
                }
                while ((i & 7) != 0);
                XTEAEncrypt(outmac, mchave);
            }
        }
        /// <summary>
        /// Sends one RSSI probe packet through comando_var. It has the same layout as the
        /// calibration packet but type byte 0x78. Janela's RSSI fields are updated around the send
        /// so that Janela can count the probes and see when one has finished.
        /// </summary>
        public void RSSI(Serial serialgerador, Serial serialMOTE)
        {
            janela.RSSIDone = 0;
            janela.RSSI_request = 1;
            this.serialgerador = serialgerador;
            this.serialMOTE = serialMOTE;
            byte NUM_PKTS = 0x78;
            int posicao = 0;
            byte[] pkt = new byte[256];
            pkt[posicao++] = NUM_PKTS;
            int posactive = posicao;
            pkt[posicao++] = (byte)(sequencial & 0xFF);
            pkt[posicao++] = (byte)((sequencial >> 8) & 0xFF);
            pkt[posicao++] = (byte)((sequencial >> 16) & 0xFF);
            pkt[posicao++] = (byte)((sequencial >> 24) & 0xFF);
            sequencial++;
            pkt[posicao++] = (byte)(hDisplay & 0xFF);
            pkt[posicao++] = (byte)((hDisplay >> 8) & 0xFF);
            pkt[posicao++] = (byte)((hDisplay >> 16) & 0xFF);
            pkt[posicao++] = (byte)((hDisplay >> 24) & 0xFF);

            byte[] min_buffer = new byte[8];
            byte[] mout_buffer = new byte[8];
            Array.Copy(pkt, posactive, min_buffer, 0, 8);
            Calcula_MAC(mout_buffer, min_buffer, MKEYMilevex, 8);


            Array.Copy(mout_buffer, 0, pkt, posicao, 8);
            posicao += 8;

            comando_var(pkt, posicao);
            janela.RSSIcountEnd++;
            janela.RSSIDone = 1;
           
        }
        public void RSSITimer(Object myObject, EventArgs myEventArgs)
        {
        }

        /// <summary>
        /// Relay frame: 0x55 0x55 0x04, then the channel 0 to 3, then 1 to switch on or 0 to switch
        /// off, then three zero bytes. Any other channel value sends nothing, but it is still
        /// stored in leituraRele.
        /// </summary>
        public void ToggleRele(int leituraRele,bool ReleState)
        {
            this.leituraRele = leituraRele;
            if (ReleState == true)
            {
                switch (leituraRele)
                {
                    case 0:
                        //Deixa ligado apenas a parte dos 315 Mhz
                        byte[] pkg1 = new byte[] { 0x55, 0x55, 0x04, 0x00, 0x01, 0x00, 0x00};
                        enviaSerial(ref pkg1);
                        break;
                    case 1:
                        // Deixa ligado a parte dos 433 AU
                        byte[] pkg2 = new byte[] { 0x55, 0x55, 0x04, 0x01, 0x01, 0x00, 0x00};
                        enviaSerial(ref pkg2);
                        break;
                    case 2:
                        //Deixa ligado a parte dos 433 US
                        byte[] pkg6 = new byte[] { 0x55, 0x55, 0x04, 0x02, 0x01, 0x00, 0x00};
                        enviaSerial(ref pkg6);
                        break;
                    case 3:
                        //Deixa ligado a parte dos 915 Mhz
                        byte[] pkg7 = new byte[] { 0x55, 0x55, 0x04, 0x03, 0x01, 0x00, 0x00};
                        enviaSerial(ref pkg7);
                        break;
                }
      
            }else
            {
                switch (leituraRele)
                {
                    case 0:
                        byte[] pkg1 = new byte[] { 0x55, 0x55, 0x04, 0x00, 0x00, 0x00, 0x00 };
                        enviaSerial(ref pkg1);
                        break;
                    case 1:
                        byte[] pkg2 = new byte[] { 0x55, 0x55, 0x04, 0x01, 0x00, 0x00, 0x00};
                        enviaSerial(ref pkg2);
                        break;
                    case 2:
                        byte[] pkg6 = new byte[] { 0x55, 0x55, 0x04, 0x02, 0x00, 0x00, 0x00 };
                        enviaSerial(ref pkg6);
                        break;
                    case 3:
                        byte[] pkg7 = new byte[] { 0x55, 0x55, 0x04, 0x03, 0x00, 0x00, 0x00 };
                        enviaSerial(ref pkg7);
                        break;
                }
            }
           
        }

        /// <summary>
        /// {0:X} writes each character code in uppercase hex without padding. For example, 'A' (65)
        /// becomes "41" and a line feed (10) becomes "A", so the output cannot be split back into
        /// characters.
        /// </summary>
        public void Asc2Hex(string str)
        {
            char[] values = str.ToCharArray();
            string Hex = "";
            foreach (char letter in values)
            {
                // Get the integral value of the character.
                int value = Convert.ToInt32(letter);
                Hex += String.Format("{0:X}", value);
            }
        }

        public void XtalTune(byte aux)
        {
            byte[] pkg = new byte[] { 0x01, 0x06, 0x13, aux, 0, 0 };
            enviaSerial(ref pkg);
        }

        /// <summary>
        /// Fixed frame that carries the TLI number at index 3 and STATUS.Xtal (7) at index 4.
        /// </summary>
        public void ValidaID(byte TLI)
        {
            byte[] pkg = new byte[] { 0x55, 0x55, 0x08, TLI, (byte)STATUS.Xtal, 0x00, 0x00, 0x00, 0x00, 0x08, 0x00, 0x24, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }

        /// <summary>
        /// The fixed prefix is followed by 0x01, the line length plus 5, and 0xFC, then the line
        /// itself. The two bytes reserved at the end stay zero. Without FOTA the result is written
        /// directly and followed by a 50 ms pause, and write errors are ignored.
        /// </summary>
        public void Transmite_FW(byte[] line)
        {
            byte[] pkg = new byte[] { 0x41, 0x54, 0x2b, 0x41, 0x54, 0x55, 0x41, 0x4c, 0x49, 0x5a, 0x41, 0x46, 0x57, 0x3d, 0x01, (byte)(line.Length + 5), 0xFC };
            byte[] termination = new byte[2];
            byte[] arrayLinha = new byte[pkg.Length + (byte)line.Length + termination.Length];
                        
            Array.Copy(pkg, 0, arrayLinha, 0, pkg.Length);
            Array.Copy(line, 0, arrayLinha, pkg.Length, line.Length);
            if (janela.FOTA == false)
            {
                try
                {
                    serial.Write(arrayLinha, 0, arrayLinha.Length);
                    Thread.Sleep(50);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // In FOTA mode, Utils.preencheCRC receives the line array by ref. The result is
                // then wrapped in the same 0x01, length + 8, 0xE0 header used by TransmitComand,
                // with port 0xDE and zero confirmation and retries, and closed with 0xFF 0xFF.
                Utils.preencheCRC(ref arrayLinha);
                byte[] headerFW = new byte[] { 0x01, (byte)(arrayLinha.Length + 8), 0xE0, 0xDE, 0, 0 };
                byte[] bytesEnd = new byte[] { 0xFF, 0xFF };

                byte[] pacote = new byte[headerFW.Length + arrayLinha.Length + bytesEnd.Length];
                Array.Copy(headerFW, 0, pacote, 0, headerFW.Length);
                Array.Copy(arrayLinha, 0, pacote, headerFW.Length, arrayLinha.Length);
                Array.Copy(bytesEnd, 0, pacote, headerFW.Length + arrayLinha.Length, bytesEnd.Length);

                serial.Write(pacote, 0, pacote.Length);
                // After 3.5 s, OnTimedEvent sets Janela's RX_FW_OK flag.
                SetTimer(3500);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, because this System.Timers.Timer has no synchronizing
        /// object. It stops whichever timer aTimer refers to at that moment.
        /// </summary>
        public void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            janela.RX_FW_OK = true;
            aTimer.Stop();
        }

        /// <summary>
        /// Every call creates a new timer and replaces the aTimer field. AutoReset is false, so
        /// each timer fires only once after the given number of milliseconds.
        /// </summary>
        public void SetTimer(int time)
        {
            aTimer = new System.Timers.Timer(time);
            aTimer.Interval = time;
            aTimer.Elapsed += OnTimedEvent;
            aTimer.AutoReset = false;
            aTimer.Enabled = true;
        }
        public void FW_Update_Msg(String pkg)
        {
            janela.SetText(pkg + "\n", Color.DarkGreen);
        }
        /// <summary>
        /// CRC_file is parsed as a hex number and its high and low bytes are placed after 0x00. For
        /// example, "1A2B" gives 0x1A, 0x2B. Text that is not valid hex throws a FormatException to
        /// the caller. The frame is written directly, whatever the FOTA setting.
        /// </summary>
        public void Troca_Banco(string CRC_file)
        {
            //Enviar via AT; setar variavel para esperar confirmação
            byte[] pkg = new byte[] {0x41,0x54,0x2B,0x41,0x54,0x49,0x56,0x41,0x42,0x41,0x4E,0x43,0x4F,0x3D,0x01,0x04,0xFD,0x00,
                (byte)(Convert.ToInt32(CRC_file,16)>>8),(byte)(Convert.ToInt32(CRC_file, 16)),0x00,0x00,0x00,0x00,0x0D,0x0A};
            serial.Write(pkg, 0, pkg.Length);
        }
        /// <summary>
        /// Without FOTA only the bare command bytes are sent. With FOTA they are wrapped in the
        /// 0xE0/0xDE device header, and FOTA is switched off, so later firmware lines are sent
        /// directly.
        /// </summary>
        public void Apaga_Banco()
        {
            byte[] pkg = new byte[] { 0x41, 0x54, 0x2B, 0x41, 0x50, 0x41, 0x47, 0x41, 0x42, 0x41, 0x4E, 0x43, 0x4F, 0x0D, 0x0A };
            byte size = (byte)(pkg.Length + 8);
            byte[] headerFW = new byte[] { 0x01, size, 0xE0, 0xDE, 0, 0 };
            byte[] bytesEnd = new byte[] { 0xFF, 0xFF };

            byte[] pacote = new byte[headerFW.Length + pkg.Length + bytesEnd.Length];
            Array.Copy(headerFW, 0, pacote, 0, headerFW.Length);
            Array.Copy(pkg, 0, pacote, headerFW.Length, pkg.Length);
            Array.Copy(bytesEnd, 0, pacote, headerFW.Length + pkg.Length, bytesEnd.Length);
            if(janela.FOTA == false)
            {
                serial.Write(pkg, 0, pkg.Length);
            }
            else
            {
                janela.FOTA = false;
                serial.Write(pacote, 0, pacote.Length);
            }            
        }

        /// <summary>
        /// Setting GETFWVERSION routes the next reply on the device port to janela.Get_FWVersion.
        /// </summary>
        public void GetFWVersion()
        {
            GETFWVERSION = 1;
            byte[] pkg = new byte[] { 0x01, 0x05, 0xFA, 0x00, 0x00 };
            enviaSerial(ref pkg);
        }


        /// <summary>
        /// Converts pairs of hex digits into characters, so "414243" becomes "ABC". An odd-length
        /// or null input throws an ArgumentException.
        /// </summary>
        private string HexStringToString(string hexString)
        {
            if (hexString == null ||
                (hexString.Length & 1) == 1)
            {
                throw new ArgumentException();
            }
            var sb = new StringBuilder();
            for (var i = 0; i < hexString.Length; i += 2)
            {
                var hexChar = hexString.Substring(i, 2);
                sb.Append((char)Convert.ToByte(hexChar, 16));
            }
            return sb.ToString();
        }

        /// <summary>
        /// SerialPort raises this on a worker thread. The port name decides which branch runs: the
        /// device port is parsed, while the command port is only logged.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            if (serial.PortName == janela.Get_COM_MOTE())
            {
                if (serial.BytesToRead == 0)
                    return;
                // Waits 50 ms so that more of the reply is in the buffer before the available
                // bytes are read in one go.
                Thread.Sleep(50);
                byte[] c2 = new byte[serial.BytesToRead];
                Console.WriteLine("OutBuff = " + BitConverter.ToString(c2, 0, c2.Length));
                serial.Read(c2, 0, c2.Length);
                janela.SetText("RX: " + HexStringToString(Janela.ByteArrayToString(c2)) + "\n", Color.DarkGreen);

                try
                {
                   // The request flags are tested in order and only the first one set is handled.
                   // LeituraLorawan is not cleared here, so while it stays 1, any reply starting
                   // with 'P' takes this branch ahead of the others.
                   if ((c2[0] == 'P') & (LeituraLorawan == 1))
                    {
                        String data = Janela.ByteArrayToString(c2);

                        byte[] asciiBytes = System.Text.Encoding.ASCII.GetBytes(data);
                        
                        data = "0x" + BitConverter.ToString(asciiBytes).Replace("-", " 0x");
                    }
                    else if (GETLORAWANKEYS == 1)
                    {
                        janela.Get_Lorawan_Keys(HexStringToString(Janela.ByteArrayToString(c2)));
                        GETLORAWANKEYS = 0;
                    }
                    else if (GETLORAWANRX == 1)
                    {
                        janela.Get_Lorawan_Reception(HexStringToString(Janela.ByteArrayToString(c2)));
                        GETLORAWANRX = 0;
                    }
                    else if (GETLORAWANRF == 1)
                    {
                        janela.Get_Lorawan_Rf(HexStringToString(Janela.ByteArrayToString(c2)));
                        GETLORAWANRF = 0;
                    }
                    else if (GETLORAWANMODULE == 1)
                    {
                        janela.Get_Lorawan_Module(HexStringToString(Janela.ByteArrayToString(c2)));
                        GETLORAWANMODULE = 0;
                    }
                    else if (READPIN == 1)
                    {
                        janela.Read_Pin_Lorawan_Module(HexStringToString(Janela.ByteArrayToString(c2)));
                        READPIN = 0;
                    }
                    else if (GETFWVERSION == 1)
                    {
                        janela.Get_FWVersion(HexStringToString(Janela.ByteArrayToString(c2)));
                        GETFWVERSION = 0;
                    }

                    // These checks run whatever flag branch was taken. A reply starting with 0x01
                    // that is too short for the indexes used here throws, and that shows the
                    // "Erro!" box.
                    if (c2[0] == 0x01 && c2[2] == 0xFC)
                    {
                        // Big-endian 16-bit count; for example, 0x01, 0x20 gives 288. An ack whose
                        // byte 4 is zero and whose count equals janela.end_ack sets aguarda_ack to
                        // 1. Otherwise byte 4 plus 2 is stored, so a value of 3 gives 5.
                        int tamanhoTotal = (c2[5] << 8) + c2[6];
                        if (c2[4] == 0 && tamanhoTotal == janela.end_ack)
                        {
                            janela.aguarda_ack = 1;
                        }
                        else
                        {
                            janela.aguarda_ack = (c2[4] + 2);
                        }
                    }
                    if (c2[0] == 0x01 && c2[2] == 0xFB)
                    {
                        FW_Update_Msg("Banco apagado");
                    }
                    // For replies that start with 0x52 0x58 0x3A, byte 3 equal to 0x01 together
                    // with byte 5 selects the erase message or the ack. Because of the else, the
                    // telemetry flags below are only checked for other replies.
                    if (c2[0] == 0x52 && c2[1] == 0x58 && c2[2] == 0x3A)
                    {
                        if (c2[3] == 0x01 && c2[5] == 0xFB)
                        {
                            FW_Update_Msg("Banco apagado");
                        }
                        if (c2[3] == 0x01 && c2[5] == 0xFC)
                        {
                            janela.aguarda_ack = 1;
                        }
                    }
                    //TELEMETRIA
                    else if (GETNSLORREVIO == 1)
                    {
                        // The telemetry replies are handed over as hex text through
                        // janela.telemetria, not through this object's telemetria field.
                        janela.telemetria.Get_NSLorrevio(Janela.ByteArrayToString(c2));
                        GETNSLORREVIO = 0;
                    }
                    else if (LERTIPOPORTA == 1)
                    {
                        janela.telemetria.Get_TipoPorta(Janela.ByteArrayToString(c2));
                        LERTIPOPORTA = 0;
                    }
                    
                } catch (Exception)
                {
                    MessageBox.Show("Erro!");
                    return;
                }
            }
            //Serial secundária;
            if (serial.PortName == janela.Get_COM_MOTE_CMD())
            {
                if (serial.BytesToRead == 0)
                    return;
                // Unlike the device port, this branch reads without waiting first and only logs
                // the bytes as space-separated hex.
                byte[] c3 = new byte[serial.BytesToRead];
                Console.WriteLine("OutBuff = " + BitConverter.ToString(c3, 0, c3.Length));
                serial.Read(c3, 0, c3.Length);
                janela.SetText("RX: " + BitConverter.ToString(c3).Replace('-', ' ') + "\n", Color.DarkGreen);
            }


        }
    }
}
