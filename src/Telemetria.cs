/*
 * Secondary window for telemetry commands to the MOTE. Each button reads the NS, port, port type
 * and time boxes when clicked and passes them as byte arrays to a Serial method reached through
 * the main window's serialMOTE, so it needs an open connection. The read buttons raise a flag on
 * serialMOTE first, and replies come back through Get_NSLorrevio and Get_TipoPorta into the
 * read-only boxes. Closing it by hand only hides it, keeping the single instance Janela created
 * for the next Telemetria click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SW_MOTE
{
    public class Telemetria : Form
    {
        private Janela janela;
        internal TextBox txtNS, txtPorta, txtTipo, txtTempo, txtNSLido, txtTipoLido;

        public Telemetria(Janela janela)
        {
            this.janela = janela;
            Text = "Telemetria";
            Size = new Size(560, 260);
            FlowLayoutPanel painel = new FlowLayoutPanel();
            painel.Dock = DockStyle.Fill;
            Controls.Add(painel);

            txtNS = Janela.Caixa(painel, "NS Lorrevio (hex)", "00000000", 80, false);
            txtPorta = Janela.Caixa(painel, "Porta", "1", 40, false);
            txtTipo = Janela.Caixa(painel, "Tipo de porta", "0", 40, false);
            txtTempo = Janela.Caixa(painel, "Tempo", "60", 80, false);
            Janela.Botao(painel, "Gravar NS", (s, e) => { janela.serialMOTE.GETNSLORREVIO = 1; janela.serialMOTE.Grava_NSLorrevio(NS()); });
            Janela.Botao(painel, "Default TLM", (s, e) => janela.serialMOTE.Default_TLM(NS()));
            Janela.Botao(painel, "Duty cycle", (s, e) => janela.serialMOTE.TLM_App_DutyCycle(NS(), Porta(), Tempo()));
            Janela.Botao(painel, "Tipo de porta", (s, e) => janela.serialMOTE.TLM_TipoPorta(NS(), Porta(), new byte[] { Convert.ToByte(txtTipo.Text) }));
            Janela.Botao(painel, "Habilita porta", (s, e) => janela.serialMOTE.TLM_HabilitaPorta(NS(), Porta()));
            Janela.Botao(painel, "Desabilita porta", (s, e) => janela.serialMOTE.TLM_DesabilitaPorta(NS(), Porta()));
            // In the tests, the MOTE's reply to this appears whole in Tipo lido as hex, trailing
            // bytes included.
            Janela.Botao(painel, "Ler tipo", (s, e) => { janela.serialMOTE.LERTIPOPORTA = 1; janela.serialMOTE.TLM_LerTipoPorta(NS(), Porta()); });
            Janela.Botao(painel, "Solicita medida", (s, e) => janela.serialMOTE.TLM_SolicitaMedida(NS(), Porta()));
            txtNSLido = Janela.Caixa(painel, "NS lido", "", 400, true);
            txtTipoLido = Janela.Caixa(painel, "Tipo lido", "", 400, true);
        }

        private byte[] NS()
        {
            // Eight hex digits give the four NS bytes: 11223344 becomes 11 22 33 44, the order
            // seen in the sent frames.
            return Janela.StringToByteArray(txtNS.Text);
        }

        private byte[] Porta()
        {
            // One byte from decimal text; values above 255 make Convert.ToByte throw.
            return new byte[] { Convert.ToByte(txtPorta.Text) };
        }

        //Tempo em 4 bytes, o mais significativo primeiro
        private byte[] Tempo()
        {
            // BitConverter uses host byte order, so the reversal is what puts the high byte first
            // on a little-endian host: 60 becomes 00 00 00 3C.
            byte[] tempo = BitConverter.GetBytes(Convert.ToUInt32(txtTempo.Text));
            Array.Reverse(tempo);
            return tempo;
        }

        public void Get_NSLorrevio(string hex)
        {
            Janela.Mostra(txtNSLido, hex);
        }

        public void Get_TipoPorta(string hex)
        {
            Janela.Mostra(txtTipoLido, hex);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is turned into Hide; closes for other reasons, such as the
            // application exiting, go ahead.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
