using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Display.Tests {
    public class TelaPrincipalTests {
        [Fact]
        public void AbreMostraPesoSimuladoEFecha() {
            Apoio.EscreveConfiguracao();
            TelaPrincipal aberta = null;

            // Application.Run returns only when closing the window ends the program.
            string[] mostrado = Apoio.RodaTelaPrincipal(1000, tela => {
                aberta = tela;
                Assert.Equal(new Size(389, 183), ((PictureBox)tela.Controls["campoLogo"]).Image.Size);
                Assert.NotNull(tela.Icon);

                // campoPeso must be tall enough for Mono to draw a line of its font at all.
                Label campoPeso = (Label)tela.Controls["campoPeso"];
                tela.Show();
                Bitmap imagem = new Bitmap(campoPeso.Width, campoPeso.Height);
                campoPeso.DrawToBitmap(imagem, new Rectangle(Point.Empty, campoPeso.Size));
                Assert.Contains(Enumerable.Range(0, imagem.Width * imagem.Height), i => imagem.GetPixel(i % imagem.Width, i / imagem.Width).ToArgb() == Color.White.ToArgb());
            });

            Assert.InRange(int.Parse(mostrado[0]), 10000, 35900);
            Assert.True(aberta.IsDisposed);
        }

        static Process Assina(string topico) {
            return Process.Start(new ProcessStartInfo("mosquitto_sub", "-h 127.0.0.1 -C 1 -W 15 -t " + topico) {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
        }

        [Fact]
        public void PesoEstavelDoIndicadorVaiAoServidor() {
            // Each tick waits longer than the stand-in's 0.2 s between frames, so every tick reads one.
            Apoio.EscreveConfiguracao("protocoloBalanca", "digitrondgn", "topicoServidor", "balanca_publicacao", "tempoLimite", "300");

            using(new Indicador(@"D012340\r")) {
                Process estavel = Assina("balanca_publicacao");
                Process auxiliar = Assina("balanca_publicacao_var_aux");

                string[] mostrado = Apoio.RodaTelaPrincipal(4000);

                Assert.Equal("12340", mostrado[0]);
                Assert.Equal("Status: Peso enviado ao servidor.", mostrado[1]);
                Assert.Equal("12340", estavel.StandardOutput.ReadToEnd().Trim());
                Assert.Equal("12340", auxiliar.StandardOutput.ReadToEnd().Trim());

                // Closing the window leaves running a broker that has no window of its own.
                Thread.Sleep(500);
                new TcpClient("127.0.0.1", 1883).Close();
            }
        }

        [Fact]
        public void ServidorSemRespostaDaErroEGravaLog() {
            File.Delete("log.txt");
            // Nothing listens on port 1883 of this loopback address; the broker is on 127.0.0.1.
            Apoio.EscreveConfiguracao("enderecoServidor", "127.0.0.2");

            string[] mostrado = Apoio.RodaTelaPrincipal(600);

            Assert.Equal("Status: Erro ao conectar no servidor.", mostrado[1]);
            Assert.NotEmpty(File.ReadAllLines("log.txt"));
        }
    }
}
