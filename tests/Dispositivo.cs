/*
 * Stands in for a serial device in the tests: opens a pseudo-terminal master through libc and
 * publishes the slave's path in Caminho, which the tests type into Janela's port boxes. Bytes
 * written with Envia reach the port Janela opened, and Le drains whatever Janela has written
 * without blocking. Recebe repeats Le while pumping the UI through Testes.Espera, so Janela's
 * timers keep running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SW_MOTE
{
    //Faz o papel do dispositivo do outro lado de um pseudo-terminal
    public class Dispositivo : IDisposable
    {
        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int fcntl(int fd, int cmd, int arg);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buf, IntPtr n);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buf, IntPtr n);
        [DllImport("libc")] private static extern int close(int fd);

        private int fd;
        private List<byte> recebido = new List<byte>();
        public string Caminho;

        public Dispositivo()
        {
            fd = posix_openpt(0x102); //O_RDWR | O_NOCTTY
            // grantpt and unlockpt must succeed before Janela can open the slave path.
            grantpt(fd);
            unlockpt(fd);
            fcntl(fd, 4, 0x800); //F_SETFL, O_NONBLOCK
            Caminho = Marshal.PtrToStringAnsi(ptsname(fd));
        }

        public void Envia(params byte[] dados)
        {
            write(fd, dados, (IntPtr)dados.Length);
        }

        public void Envia(string texto)
        {
            Envia(Encoding.ASCII.GetBytes(texto));
        }

        //O que chegou até agora
        public byte[] Le()
        {
            byte[] buf = new byte[4096];
            long n;
            // With the master non-blocking, read returns -1 once nothing is pending, which ends
            // the loop instead of hanging.
            while ((n = (long)read(fd, buf, (IntPtr)buf.Length)) > 0)
                recebido.AddRange(buf.Take((int)n));
            byte[] dados = recebido.ToArray();
            recebido.Clear();
            return dados;
        }

        //Espera, com a janela viva, até chegarem n bytes
        public byte[] Recebe(int n)
        {
            byte[] dados = new byte[0];
            // Stops once at least n bytes have arrived, possibly more, or after Espera's 5
            // seconds, in which case the shorter array is returned and the caller's comparison
            // fails.
            Testes.Espera(() => (dados = dados.Concat(Le()).ToArray()).Length >= n);
            return dados;
        }

        public string RecebeTexto(int n)
        {
            return Encoding.ASCII.GetString(Recebe(n));
        }

        public void Dispose()
        {
            close(fd);
        }
    }
}
