/*
 * Tests the settings form directly and behind the password window. Saving is checked through
 * SerialService's static settings as well as through the XML, which ties the form's element names
 * to what SerialService reads. Each test prepares or deletes appAlbetor.xml first because the form
 * loads it in its constructor.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Display.Tests {
    public class TelaConfiguracaoTests {
        static Control Campo(Form tela, string nome) {
            // Searches nested controls, since the fields sit inside caixaConfiguracao; an unknown
            // name throws on [0].
            return tela.Controls.Find(nome, true)[0];
        }

        [Fact]
        public void MostraESalvaAsConfiguracoes() {
            Apoio.EscreveConfiguracao("protocoloBalanca", "toledop03", "paridade", "Impar");
            TelaConfiguracao tela = new TelaConfiguracao();
            tela.Show();

            Assert.Equal("127.0.0.1", Campo(tela, "campoEnderecoServidor").Text);
            Assert.Equal("toledop03", Campo(tela, "campoProtocoloBalanca").Text);
            Assert.Equal(Indicador.Porta, Campo(tela, "campoPorta").Text);
            Assert.Equal("Impar", Campo(tela, "campoParidade").Text);
            Assert.Equal("100", Campo(tela, "campoTempoLimite").Text);

            Campo(tela, "campoEnderecoServidor").Text = "localhost";
            Campo(tela, "campoTopicoServidor").Text = "pesagem";
            Campo(tela, "campoProtocoloBalanca").Text = "filizolaids";
            Campo(tela, "campoPorta").Text = "/dev/ttyS1";
            Campo(tela, "campoVelocidade").Text = "4800";
            // Saved as an empty element, which SerialService reads back as 8 at the assertion
            // below.
            Campo(tela, "campoBitsDados").Text = "";
            Campo(tela, "campoParidade").Text = "Par";
            Campo(tela, "campoBitsParada").Text = "2";
            Campo(tela, "campoControleFluxo").Text = "XOnXOff";
            ((Button)Campo(tela, "botaoSalvar")).PerformClick();

            // A form opened with Show is disposed by Close, so this proves Salvar reached Close
            // after saving.
            Assert.True(tela.IsDisposed);
            Assert.Equal("filizolaids", SerialService.protocoloBalanca);
            Assert.Equal("/dev/ttyS1", SerialService.porta);
            Assert.Equal(4800, SerialService.velocidade);
            Assert.Equal(8, SerialService.bitsDados);
            // Display names map to enum values: Par to Parity.Even and 2 to StopBits.Two.
            Assert.Equal(Parity.Even, SerialService.paridade);
            Assert.Equal(StopBits.Two, SerialService.bitsParada);
            Assert.Equal(Handshake.XOnXOff, SerialService.controleFluxo);
            XmlDocument doc = new XmlDocument();
            doc.Load("appAlbetor.xml");
            Assert.Equal("localhost", doc.GetElementsByTagName("enderecoServidor")[0].InnerText);
            Assert.Equal("pesagem", doc.GetElementsByTagName("topicoServidor")[0].InnerText);
        }

        [Fact]
        public void SemArquivoMostraVazioESalvaUmNovo() {
            // Deleting the file makes Salvar create a new configuracao root.
            File.Delete("appAlbetor.xml");
            TelaConfiguracao tela = new TelaConfiguracao();
            tela.Show();

            Assert.Equal("", Campo(tela, "campoPorta").Text);

            Campo(tela, "campoPorta").Text = "/dev/ttyS2";
            ((Button)Campo(tela, "botaoSalvar")).PerformClick();

            Assert.Equal("/dev/ttyS2", SerialService.porta);
            // velocidade was saved empty, and SerialService falls back to 9600.
            Assert.Equal(9600, SerialService.velocidade);
        }

        [Fact]
        public void SenhaErradaNaoAbreAConfiguracao() {
            TelaAutenticacao tela = new TelaAutenticacao();
            tela.Show();
            Campo(tela, "campoSenha").Text = "senha errada";
            string mensagem = null;
            bool configuracaoAberta = false;

            // Closes whatever the OK button opens, so that no modal dialog waits for a person.
            Timer fecha = new Timer { Interval = 200 };
            // The timer runs on this thread's message loop while the dialog opened by the click is
            // showing, so it can close that dialog.
            fecha.Tick += (s, e) => {
                // ToList copies the forms first, since closing one changes Application.OpenForms
                // during the loop.
                foreach(Form aberta in Application.OpenForms.Cast<Form>().Where(f => f != tela).ToList()) {
                    if(aberta is TelaConfiguracao) {
                        configuracaoAberta = true;
                    } else {
                        // Mono's MessageBox keeps its text in this field.
                        mensagem = (string)aberta.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aberta);
                    }

                    aberta.Close();
                }
            };
            fecha.Start();
            ((Button)Campo(tela, "botaoOK")).PerformClick();
            // Reached only after the dialog is closed and the click handler returns.
            fecha.Stop();

            Assert.Equal("Senha inválida.", mensagem);
            Assert.False(configuracaoAberta);
            // Disposed explicitly because this window is shown but never closed.
            tela.Dispose();
        }
    }
}
