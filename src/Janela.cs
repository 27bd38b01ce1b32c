/*
 * Builds the main window: three serial-port pickers with Conectar and Desconectar at the top, a
 * colored log on the right and, filling the rest, groups of buttons. Each button reads the text
 * boxes when clicked and calls a method on the Serial wrapper for the MOTE port, or on the MOTE
 * CMD wrapper for calibration and RSSI. Connecting opens the chosen ports at 115200 baud and wraps
 * each one in a Serial; disconnecting closes and nulls them all. A 20 ms timer polls the MOTE and
 * MOTE CMD ports and runs their receive handling on the UI thread. The public int and bool fields
 * are shared flags: this class resets some of them, and the firmware upload waits on aguarda_ack
 * and RX_FW_OK, which it never sets to a success value itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SW_MOTE
{
    public class Janela : Form
    {
        /// <summary>
        /// Shared by all three ports opened in AbrePorta.
        /// </summary>
        private const int BAUD_RATE = 115200;

        public Telemetria telemetria;
        /// <summary>
        /// Reset to false before each firmware record; when the FOTA box is checked, its becoming
        /// true ends the wait for that record even without an acknowledgement.
        /// </summary>
        public bool RX_FW_OK = false;
        public int RSSIDone = 0;
        public int RSSI_request = 0;
        public int RSSIcountEnd = 0;
        /// <summary>
        /// The calibration test presets TLI0 and TLI1 to 1 and then counts two failure messages per
        /// run, for TLI 2 and 3.
        /// </summary>
        public int CalibOk_TLI0 = 0;
        public int CalibOk_TLI1 = 0;
        public int CalibOk_TLI2 = 0;
        public int CalibOk_TLI3 = 0;
        /// <summary>
        /// The calibration test waits for this to become 1 and resets it to 0 before starting
        /// again.
        /// </summary>
        public int fimCalibra = 0;
        /// <summary>
        /// Sum of the decoded lengths of the records sent in the current upload, counted before
        /// each acknowledgement; records of 7, 21 and 5 bytes give 33.
        /// </summary>
        public int end_ack = 0;
        /// <summary>
        /// Zero while a firmware record awaits its reply; the upload treats 1 as accepted and any
        /// other nonzero value as an error, which it reports before stopping.
        /// </summary>
        public int aguarda_ack = 0;

        /// <summary>
        /// Null before the first connection and after FinalizaConexao; the command buttons
        /// dereference these at click time, and the command panel stays disabled while they are
        /// null.
        /// </summary>
        public Serial serialMOTE;
        public Serial serialMOTECMD;
        public Serial serialgerador;
        /// <summary>
        /// A port stays null when its combo box text is empty, so a role can be left unconnected.
        /// </summary>
        private SerialPort portaMOTE;
        private SerialPort portaMOTECMD;
        private SerialPort portaGerador;

        //No Mono o SerialPort nunca gera DataReceived: o timer chama o método não público OnDataReceived
        private static MethodInfo recebeDados = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance,
            null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
        /// <summary>
        /// A Windows Forms timer, so its ticks and the receive handling they trigger run on the UI
        /// thread.
        /// </summary>
        private System.Windows.Forms.Timer timerRecepcao = new System.Windows.Forms.Timer();
        /// <summary>
        /// Records accepted during the last upload, in order; cleared when a new upload starts, so
        /// after a failed upload it holds only the records acknowledged before the error.
        /// </summary>
        private List<byte> bytesFW = new List<byte>();

        internal ComboBox cbMOTE, cbMOTECMD, cbGerador;
        internal Button btnConectar, btnDesconectar;
        internal RichTextBox txtLog;
        internal FlowLayoutPanel painelComandos;
        internal TextBox txtValor, txtPino, txtAT, txtChaves, txtRecepcao, txtRF, txtModulo, txtLePino, txtVersaoFW;
        internal TextBox txtMensagem, txtPorta, txtTentativas, txtTransparente, txtTLI;
        internal TextBox txtArquivo, txtDevAddr, txtAppSKey, txtNwkSKey, txtFreq, txtDR;
        internal CheckBox chkConfirmado, chkFOTA;

        /// <summary>
        /// Mirrors the FOTA check box; the upload reads it on every pass of its wait loop.
        /// </summary>
        public bool FOTA
        {
            get { return chkFOTA.Checked; }
            set { chkFOTA.Checked = value; }
        }

        /// <summary>
        /// The fill panel is added before the top bar and the log so that WinForms docks those two
        /// first and the panel takes the space left between them.
        /// </summary>
        public Janela()
        {
            Text = "SW_MOTE";
            Size = new Size(1250, 760);
            // Created once here, before any connection; its buttons reach serialMOTE through this
            // window only when clicked.
            telemetria = new Telemetria(this);

            painelComandos = new FlowLayoutPanel();
            painelComandos.Dock = DockStyle.Fill;
            painelComandos.AutoScroll = true;
            Controls.Add(painelComandos);

            FlowLayoutPanel conexao = new FlowLayoutPanel();
            conexao.Dock = DockStyle.Top;
            conexao.AutoSize = true;
            Controls.Add(conexao);
            cbMOTE = Porta(conexao, "MOTE");
            cbMOTECMD = Porta(conexao, "MOTE CMD");
            cbGerador = Porta(conexao, "Gerador");
            btnConectar = Botao(conexao, "Conectar", btnConectar_Click);
            btnDesconectar = Botao(conexao, "Desconectar", (s, e) => FinalizaConexao());

            txtLog = new RichTextBox();
            txtLog.Dock = DockStyle.Right;
            txtLog.Width = 480;
            txtLog.ReadOnly = true;
            Controls.Add(txtLog);

            // Grupo returns the inner flow panel, so controls added to g appear inside the group
            // box; Valor() parses txtValor at click time and throws for text that is not a whole
            // number from 0 to 255.
            FlowLayoutPanel g = Grupo("Configuração LoRaWAN");
            Botao(g, "ABP", (s, e) => serialMOTE.Config_ABP());
            Botao(g, "OTAA", (s, e) => serialMOTE.Config_OTAA());
            Botao(g, "DevEUI", (s, e) => serialMOTE.Config_DevEUI());
            txtValor = Caixa(g, "Valor", "0", 40, false);
            Botao(g, "Classe", (s, e) => serialMOTE.TrocaClasse(Valor()));
            Botao(g, "Canal", (s, e) => serialMOTE.TrocaCanal(Valor()));
            Botao(g, "DR", (s, e) => serialMOTE.TrocaDR(Valor()));
            Botao(g, "ADR", (s, e) => serialMOTE.ADRoff(Valor()));
            Botao(g, "Nº de ack", (s, e) => serialMOTE.Configura_Numero_Ack(Valor()));
            Botao(g, "Confirmado", (s, e) => serialMOTE.Confirma_pacote(Valor()));
            Botao(g, "KeepAlive", (s, e) => serialMOTE.KeepAlive(Valor()));
            Botao(g, "Debug serial", (s, e) => serialMOTE.DebugSerial(Valor()));
            Botao(g, "Xtal tune", (s, e) => serialMOTE.XtalTune(Valor()));

            g = Grupo("Padrões e resets");
            Botao(g, "Default LoRaWAN", (s, e) => serialMOTE.Default_Lorawan());
            Botao(g, "Default LoRaMAC", (s, e) => serialMOTE.Default_Loramac());
            Botao(g, "Default LoraInit", (s, e) => serialMOTE.Default_LoraInit());
            Botao(g, "Reset MOTE", (s, e) => serialMOTE.Reset_Mote());
            Botao(g, "Reset Fcnt", (s, e) => serialMOTE.Reset_Fcnt());

            g = Grupo("Leitura de parâmetros");
            Botao(g, "Ler LoRaWAN", (s, e) => serialMOTE.Ler_Parametros_Lorawan());
            Botao(g, "Ler LoRaMAC", (s, e) => serialMOTE.Ler_Parametros_Loramac());
            Botao(g, "Get LoRaWAN (Valor)", (s, e) => serialMOTE.Get_Lorawan(Valor()));
            Botao(g, "Versão FW", (s, e) => serialMOTE.GetFWVersion());
            txtVersaoFW = Caixa(g, "", "", 200, true);

            g = Grupo("Pinos, uplink e portadora");
            txtPino = Caixa(g, "Pino", "0", 40, false);
            Botao(g, "Acionar pino (Valor)", (s, e) => serialMOTE.Aciona_Pino(Convert.ToByte(txtPino.Text), Valor()));
            Botao(g, "Liga portadora", (s, e) => serialMOTE.LigaPortadora());
            Botao(g, "Desliga portadora", (s, e) => serialMOTE.DesligaPortadora());
            txtMensagem = Caixa(g, "Mensagem (hex)", "", 160, false);
            txtPorta = Caixa(g, "Porta", "1", 40, false);
            txtTentativas = Caixa(g, "Tentativas", "1", 40, false);
            chkConfirmado = Marca(g, "Confirmado");
            // Sends the hex payload with the port, 1 or 0 for confirmed, and the retry count;
            // payload A1B2 on port 5, confirmed, 3 tries goes out in the tests as 01 0A E0 05 01
            // 03 A1 B2 followed by two more bytes.
            Botao(g, "Transmitir", (s, e) => serialMOTE.TransmitComand(StringToByteArray(txtMensagem.Text),
                Convert.ToByte(txtPorta.Text), (byte)(chkConfirmado.Checked ? 1 : 0), Convert.ToByte(txtTentativas.Text)));
            txtTransparente = Caixa(g, "Serial transparente", "", 200, false);
            Botao(g, "Enviar", (s, e) => serialMOTE.SerialTransparente(Encoding.ASCII.GetBytes(txtTransparente.Text)));

            g = Grupo("Módulo LoRaWAN AT");
            txtAT = Caixa(g, "Comando", "AT", 200, false);
            Botao(g, "Enviar AT", (s, e) => EnviaAT(txtAT.Text));
            // Each query button raises its flag on serialMOTE before sending; in the tests the
            // reply that follows shows in the matching box below, the flag is back to 0
            // afterwards, and replies with no flag raised reach only the log.
            Botao(g, "Chaves", (s, e) => { serialMOTE.GETLORAWANKEYS = 1; EnviaAT("AT+KEYS?"); });
            Botao(g, "Recepção", (s, e) => { serialMOTE.GETLORAWANRX = 1; EnviaAT("AT+RX?"); });
            Botao(g, "RF", (s, e) => { serialMOTE.GETLORAWANRF = 1; EnviaAT("AT+RF?"); });
            Botao(g, "Módulo", (s, e) => { serialMOTE.GETLORAWANMODULE = 1; EnviaAT("AT+MODULE?"); });
            // The pin number is spliced into the query as typed: pin 2 sends AT+PIN=2? followed by
            // CR LF.
            Botao(g, "Ler pino", (s, e) => { serialMOTE.READPIN = 1; EnviaAT("AT+PIN=" + txtPino.Text + "?"); });
            txtChaves = Caixa(g, "Chaves", "", 480, true);
            txtRecepcao = Caixa(g, "Recepção", "", 200, true);
            txtRF = Caixa(g, "RF", "", 200, true);
            txtModulo = Caixa(g, "Módulo", "", 200, true);
            txtLePino = Caixa(g, "Pino", "", 200, true);

            g = Grupo("Atualização de firmware");
            txtArquivo = Caixa(g, "Arquivo HEX", "", 300, false);
            Botao(g, "...", btnArquivo_Click);
            chkFOTA = Marca(g, "FOTA");
            Botao(g, "Apagar banco", (s, e) => serialMOTE.Apaga_Banco());
            Botao(g, "Enviar FW", btnEnviarFW_Click);
            Botao(g, "Trocar banco", btnTrocarBanco_Click);
            txtDevAddr = Caixa(g, "DevAddr", "", 70, false);
            txtAppSKey = Caixa(g, "AppSKey", "", 240, false);
            txtNwkSKey = Caixa(g, "NwkSKey", "", 240, false);
            txtFreq = Caixa(g, "Freq", "", 70, false);
            txtDR = Caixa(g, "DR", "", 30, false);
            // Every session field is hex text turned into bytes, so each needs an even number of
            // hex digits to be read whole.
            Botao(g, "Sessão FOTA", (s, e) => serialMOTE.Atualizador_FW(StringToByteArray(txtDevAddr.Text), StringToByteArray(txtAppSKey.Text),
                StringToByteArray(txtNwkSKey.Text), StringToByteArray(txtFreq.Text), StringToByteArray(txtDR.Text)));

            g = Grupo("JIGA e calibração");
            // The relay number sent is the array position, so 915 MHz is relay 3.
            string[] reles = { "315 MHz", "433 AU", "433 US", "915 MHz" };
            for (int i = 0; i < reles.Length; i++)
            {
                // Copied per iteration because a for-loop variable is shared by every lambda;
                // capturing i directly would give all four boxes relay 4.
                int rele = i;
                CheckBox chkRele = Marca(g, reles[i]);
                chkRele.CheckedChanged += (s, e) => serialMOTE.ToggleRele(rele, chkRele.Checked);
            }
            txtTLI = Caixa(g, "TLI", "0", 40, false);
            Botao(g, "Validar ID", (s, e) => serialMOTE.ValidaID(Convert.ToByte(txtTLI.Text)));
            // Calibration and RSSI run on the MOTE CMD wrapper and are handed the generator and
            // MOTE wrappers as they stand at click time.
            Botao(g, "Calibrar", (s, e) => serialMOTECMD.AutoCal(serialgerador, serialMOTE));
            Botao(g, "RSSI", (s, e) => serialMOTECMD.RSSI(serialgerador, serialMOTE));
            Botao(g, "Telemetria", (s, e) => telemetria.Show());

            //Cada grupo fica com a altura das linhas que os seus controles ocupam
            foreach (GroupBox grupo in painelComandos.Controls)
            {
                // PerformLayout places the flow panel's children first, so their Bottom values are
                // final; the panel then shrinks to its lowest child plus 3, and the group adds 12
                // and 24 for its border and caption, the panel sitting at (6, 18). A lowest Bottom
                // of 58 gives a 61-high panel and an 85-high group.
                Control painel = grupo.Controls[0];
                painel.PerformLayout();
                painel.Height = 0;
                foreach (Control c in painel.Controls)
                    painel.Height = Math.Max(painel.Height, c.Bottom + 3);
                grupo.Size = new Size(painel.Width + 12, painel.Height + 24);
            }

            // When the reflection lookup finds nothing, no polling timer is started.
            if (recebeDados != null)
            {
                timerRecepcao.Interval = 20;
                timerRecepcao.Tick += timerRecepcao_Tick;
                timerRecepcao.Start();
            }
            // Starts disconnected, with only Conectar enabled.
            Conectado(false);
        }

        internal static void Rotulo(Control pai, string texto)
        {
            Label rotulo = new Label();
            rotulo.Text = texto;
            rotulo.AutoSize = true;
            // A top margin of 7 lowers the label beside the taller control that follows it in the
            // flow.
            rotulo.Margin = new Padding(3, 7, 0, 0);
            pai.Controls.Add(rotulo);
        }

        internal static Button Botao(Control pai, string texto, EventHandler clique)
        {
            Button botao = new Button();
            botao.Text = texto;
            botao.AutoSize = true;
            botao.Click += clique;
            pai.Controls.Add(botao);
            return botao;
        }

        internal static TextBox Caixa(Control pai, string rotulo, string texto, int largura, bool somenteLeitura)
        {
            // Adds a label before the box even when the label text is empty, as for the firmware
            // version box.
            Rotulo(pai, rotulo);
            TextBox caixa = new TextBox();
            caixa.Text = texto;
            caixa.Width = largura;
            caixa.ReadOnly = somenteLeitura;
            pai.Controls.Add(caixa);
            return caixa;
        }

        internal static void Mostra(TextBox caixa, string texto)
        {
            // Callable from any thread: off the UI thread it re-invokes itself through Invoke,
            // which waits for the UI thread. The text is trimmed, so FW 2.1 followed by CR LF
            // shows as FW 2.1.
            if (caixa.InvokeRequired)
            {
                caixa.Invoke(new Action<TextBox, string>(Mostra), caixa, texto);
                return;
            }
            caixa.Text = texto.Trim();
        }

        private static CheckBox Marca(Control pai, string texto)
        {
            CheckBox marca = new CheckBox();
            marca.Text = texto;
            marca.AutoSize = true;
            pai.Controls.Add(marca);
            return marca;
        }

        private static ComboBox Porta(Control pai, string rotulo)
        {
            Rotulo(pai, rotulo);
            ComboBox porta = new ComboBox();
            // The port list is read once, when the window is built; a name can still be typed, as
            // the tests do with pseudo-terminal paths.
            porta.Items.AddRange(SerialPort.GetPortNames());
            porta.Width = 170;
            pai.Controls.Add(porta);
            return porta;
        }

        private FlowLayoutPanel Grupo(string titulo)
        {
            GroupBox grupo = new GroupBox();
            grupo.Text = titulo;
            FlowLayoutPanel painel = new FlowLayoutPanel();
            painel.Location = new Point(6, 18);
            painel.Width = 700;
            grupo.Controls.Add(painel);
            // The constructor later sizes each group from this panel's fixed 700 width and the
            // children placed in it.
            painelComandos.Controls.Add(grupo);
            return painel;
        }

        private byte Valor()
        {
            return Convert.ToByte(txtValor.Text);
        }

        private void EnviaAT(string comando)
        {
            // Appends CR LF to the command, so AT+JOIN goes out as 9 ASCII bytes.
            serialMOTE.Lorawan_AT(Encoding.ASCII.GetBytes(comando + "\r\n"));
        }

        private void Conectado(bool conectado)
        {
            btnConectar.Enabled = !conectado;
            btnDesconectar.Enabled = conectado;
            // Disabling painelComandos disables every control inside it, keeping the buttons that
            // need a Serial unreachable while disconnected.
            painelComandos.Enabled = conectado;
        }

        private static SerialPort AbrePorta(string nome)
        {
            // An empty name yields null rather than an error; a name that cannot be opened makes
            // Open throw, which the caller handles.
            if (nome == "")
                return null;
            SerialPort porta = new SerialPort(nome, BAUD_RATE);
            porta.Open();
            return porta;
        }

        private void btnConectar_Click(object sender, EventArgs e)
        {
            // If any port fails to open, FinalizaConexao closes the ones already open; the Serial
            // wrappers are built only after all three open calls return.
            try
            {
                portaMOTE = AbrePorta(cbMOTE.Text);
                portaMOTECMD = AbrePorta(cbMOTECMD.Text);
                portaGerador = AbrePorta(cbGerador.Text);
            }
            catch (Exception erro)
            {
                FinalizaConexao();
                MessageBox.Show("Não foi possível abrir a porta: " + erro.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Each wrapper gets its port field by reference, plus this window and the telemetry
            // form.
            serialMOTE = new Serial(ref portaMOTE, this, telemetria);
            serialMOTECMD = new Serial(ref portaMOTECMD, this, telemetria);
            serialgerador = new Serial(ref portaGerador, this, telemetria);
            Conectado(true);
            SetText("Conectado\n", Color.Black);
        }

        public void FinalizaConexao()
        {
            // Re-invokes itself on the UI thread when called from elsewhere. Nulling the ports and
            // wrappers is what makes the polling timer skip them and ends a firmware upload's wait
            // loop.
            if (InvokeRequired)
            {
                Invoke(new Action(FinalizaConexao));
                return;
            }
            foreach (SerialPort porta in new SerialPort[] { portaMOTE, portaMOTECMD, portaGerador })
            {
                if (porta != null)
                    porta.Close();
            }
            portaMOTE = portaMOTECMD = portaGerador = null;
            serialMOTE = serialMOTECMD = serialgerador = null;
            Conectado(false);
        }

        private void timerRecepcao_Tick(object sender, EventArgs e)
        {
            // Only the MOTE and MOTE CMD ports are polled. For each with unread bytes it builds a
            // SerialDataReceivedEventArgs through its non-public constructor with SerialData.Chars
            // and passes it to OnDataReceived, which raises DataReceived for the attached
            // handlers.
            foreach (SerialPort porta in new SerialPort[] { portaMOTE, portaMOTECMD })
            {
                if (porta != null && porta.IsOpen && porta.BytesToRead > 0)
                {
                    object evento = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance,
                        null, new object[] { SerialData.Chars }, null);
                    recebeDados.Invoke(porta, new object[] { evento });
                }
            }
        }

        public void SetText(string texto, Color cor)
        {
            // Callable from any thread; appends in the given color by placing an empty selection
            // at the end, coloring it and replacing it with the text, then scrolls there.
            if (txtLog.InvokeRequired)
            {
                txtLog.Invoke(new Action<string, Color>(SetText), texto, cor);
                return;
            }
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionLength = 0;
            txtLog.SelectionColor = cor;
            txtLog.SelectedText = texto.Replace('\0', ' '); //o RichTextBox do Mono corta o texto no primeiro '\0'
            txtLog.ScrollToCaret();
        }

        public static string ByteArrayToString(byte[] ba)
        {
            // Uppercase hex with no separators: {0x4F, 0x4B} becomes 4F4B.
            return BitConverter.ToString(ba).Replace("-", "");
        }

        public static byte[] StringToByteArray(string hex)
        {
            // Reads two hex digits per byte, so A1B2 gives {0xA1, 0xB2}. An odd trailing digit is
            // dropped, empty text gives an empty array, and a non-hex pair makes Convert.ToByte
            // throw.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }

        public string Get_COM_MOTE()
        {
            // Returns the name typed or chosen, whether or not a port is open.
            return cbMOTE.Text;
        }

        public string Get_COM_MOTE_CMD()
        {
            return cbMOTECMD.Text;
        }

        public void Get_Lorawan_Keys(string resposta)
        {
            // Each of these reply methods routes its text to one read-only box through Mostra,
            // trimmed and on the UI thread.
            Mostra(txtChaves, resposta);
        }

        public void Get_Lorawan_Reception(string resposta)
        {
            Mostra(txtRecepcao, resposta);
        }

        public void Get_Lorawan_Rf(string resposta)
        {
            Mostra(txtRF, resposta);
        }

        public void Get_Lorawan_Module(string resposta)
        {
            Mostra(txtModulo, resposta);
        }

        public void Read_Pin_Lorawan_Module(string resposta)
        {
            Mostra(txtLePino, resposta);
        }

        public void Get_FWVersion(string resposta)
        {
            Mostra(txtVersaoFW, resposta);
        }

        private void btnArquivo_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialogo = new OpenFileDialog();
            dialogo.Filter = "Intel HEX (*.hex)|*.hex|Todos (*.*)|*.*";
            // Only fills the path box; the file is read when Enviar FW is clicked.
            if (dialogo.ShowDialog() == DialogResult.OK)
                txtArquivo.Text = dialogo.FileName;
        }

        private void btnEnviarFW_Click(object sender, EventArgs e)
        {
            // Runs on the UI thread and holds the click until the upload ends; the window stays
            // responsive only through the DoEvents calls in the wait loop.
            string[] linhas = File.ReadAllLines(txtArquivo.Text);
            bytesFW.Clear();
            end_ack = 0;
            for (int i = 0; i < linhas.Length; i++)
            {
                // Lines without the Intel HEX colon are skipped, but they still count in the
                // record numbers and in the total shown in the progress messages.
                if (!linhas[i].StartsWith(":"))
                    continue;
                // The whole record after the colon is sent, count, address, type, data and
                // checksum alike: :00000001FF becomes 5 bytes.
                byte[] registro = StringToByteArray(linhas[i].Substring(1).Trim());
                end_ack += registro.Length;
                // Both reply signals are cleared before sending, so a reply to the previous record
                // cannot end this wait.
                aguarda_ack = 0;
                RX_FW_OK = false;
                serialMOTE.Transmite_FW(registro);
                // Pumping events keeps the polling timer running, which is how the reply gets read
                // on this same thread. No time limit applies: only a nonzero aguarda_ack, a FOTA
                // reception signal or a disconnect ends the loop.
                while (aguarda_ack == 0 && !(FOTA && RX_FW_OK) && serialMOTE != null)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
                // After a disconnect aguarda_ack is still 0, so that case is reported as an error
                // too; in the tests a reply carrying status 3 yields aguarda_ack = 5.
                if (aguarda_ack != 1 && !(FOTA && RX_FW_OK))
                {
                    SetText("Erro no registro " + (i + 1) + ": aguarda_ack = " + aguarda_ack + "\n", Color.Red);
                    return;
                }
                // Only accepted records feed bytesFW, which Trocar banco checksums.
                bytesFW.AddRange(registro);
                SetText("Registro " + (i + 1) + " de " + linhas.Length + " enviado\n", Color.Black);
            }
            SetText("FW enviado: " + end_ack + " bytes\n", Color.DarkGreen);
        }

        private void btnTrocarBanco_Click(object sender, EventArgs e)
        {
            // Sends the CRC of every byte accepted in the last upload as four uppercase hex
            // digits, 0x1A2B as 1A2B; in the tests the 26-byte frame carries it at bytes 18 and
            // 19, high byte first.
            byte[] enviados = bytesFW.ToArray();
            serialMOTE.Troca_Banco(Utils.calculaCRC(ref enviados, 0, enviados.Length).ToString("X4"));
        }
    }
}
