/*
 * Checks SerialService's serial reading and protocol parsing against indicador.py: each case
 * writes appAlbetor.xml, starts an Indicador with a frame, reads once and parses only a correct
 * read, then asserts on peso, leituraCorreta and mensagemStatus. Frames are verbatim strings, so
 * sequences such as \x02 and \r reach indicador.py as literal backslash text. Other cases cover a
 * missing protocol, the startup count, a missing port, a short frame and the simulation protocol,
 * which runs without an indicator.
 */
using System.IO;
using Xunit;

namespace Display.Tests {
    public class SerialServiceTests {
        /// <summary>
        /// One tick of TelaPrincipal.Pesagem: read the port, then parse only a correct read.
        /// </summary>
        static SerialService Le(string protocolo, string quadro, int startup = 0) {
            Apoio.EscreveConfiguracao("protocoloBalanca", protocolo);

            // Disposing the Indicador kills its process after the read; the returned service keeps
            // the results in its fields.
            using(new Indicador(quadro)) {
                SerialService servico = new SerialService();
                // startup is passed straight through; Toledop03IniciaComunicacaoNosPrimeirosCiclos
                // shows that 5 makes toledop03 report start-up instead of a weight.
                servico.LerSerial(startup);

                if(servico.leituraCorreta) {
                    servico.ProcessaProtocoloBalanca();
                }

                return servico;
            }
        }

        /// <summary>
        /// The two alfa3102c cases share the digits 12345 but differ in the second byte, and the
        /// expected weight drops from 12345 to 123, so that byte changes the weight read from the
        /// same digits.
        /// </summary>
        [Theory]
        [InlineData("alfa3101c", @"PB  012340\r\n", 12340)]
        [InlineData("alfa3102c", @"\x02\x00 12345\r", 12345)]
        [InlineData("alfa3102c", @"\x02\x02 12345\r", 123)]
        [InlineData("toledop03", @"\x020 0012340000000\rX", 12340)]
        [InlineData("weightechwt21i", @"ST,GS,+0012340\r\n", 12340)]
        [InlineData("saturnosbr140", @"E1234 012340     \r", 12340)]
        [InlineData("filizolaids", @"\x02000012340\r", 12340)]
        [InlineData("digitrondgn", @"D012340\r", 12340)]
        [InlineData("digitrondgnmini", @"D12340\r", 12340)]
        public void QuadroEstavelDaOPeso(string protocolo, string quadro, int peso) {
            SerialService servico = Le(protocolo, quadro);

            // The status message is the failure text, so a rejected read shows why.
            Assert.True(servico.leituraCorreta, servico.mensagemStatus);
            Assert.Equal(peso, servico.peso);
        }

        /// <summary>
        /// Each frame is a stable one with a single field changed, such as the status letters, the
        /// sign or a flag byte, and the message must match exactly, capital letters included.
        /// </summary>
        [Theory]
        [InlineData("alfa3101c", @"SO  012340\r\n", "Sobrecarga.")]
        [InlineData("alfa3101c", @"SA  012340\r\n", "Saturação")]
        [InlineData("alfa3101c", @"**  012340\r\n", "Peso instável.")]
        [InlineData("alfa3101c", @"PB -012340\r\n", "Peso negativo.")]
        [InlineData("alfa3101c", @"PL  012340\r\n", "Balança informando peso líquido.")]
        [InlineData("alfa3102c", @"\x02\x08 12345\r", "Peso negativo.")]
        [InlineData("alfa3102c", @"\x02\x10 12345\r", "Peso instável.")]
        [InlineData("alfa3102c", @"\x02\x20 12345\r", "Balança em estado de saturação.")]
        [InlineData("alfa3102c", @"\x02\x40 12345\r", "Peso lido maior que o limite. Sobrecarga.")]
        [InlineData("toledop03", @"\x020\x220012340000000\rX", "Peso negativo.")]
        [InlineData("toledop03", @"\x020\x280012340000000\rX", "Peso instável.")]
        [InlineData("toledop03", @"\x020\x240012340000000\rX", "Sobrecarga.")]
        [InlineData("toledop03", @"\x020\x210012340000000\rX", "Balança informando peso líquido.")]
        [InlineData("weightechwt21i", @"OL,GS,+0012340\r\n", "Pesagem em Sobrecarga.")]
        [InlineData("weightechwt21i", @"US,GS,+0012340\r\n", "Peso instável.")]
        [InlineData("weightechwt21i", @"TW,GS,+0012340\r\n", "Informando peso acumulado.")]
        [InlineData("weightechwt21i", @"TN,GS,+0012340\r\n", "Informando número acumulado.")]
        [InlineData("weightechwt21i", @"ST,TR,+0012340\r\n", "Informando peso tara.")]
        [InlineData("weightechwt21i", @"ST,NT,+0012340\r\n", "Informando peso líquido.")]
        [InlineData("weightechwt21i", @"ST,GS,-0012340\r\n", "Peso negativo.")]
        [InlineData("weightechwt21i", @"ST,XX,+0012340\r\n", "Informação da balança não suportada.")]
        [InlineData("saturnosbr140", @"E1234 012340O    \r", "Peso instável.")]
        [InlineData("saturnosbr140", @"E1234 012340 B   \r", "Erro de posicionamento do veículo.")]
        [InlineData("filizolaids", @"\x02020012340\r", "Peso negativo.")]
        [InlineData("filizolaids", @"\x02080012340\r", "Peso instável.")]
        [InlineData("filizolaids", @"\x02040012340\r", "Sobrecarga.")]
        [InlineData("digitrondgn", @"E012340\r", "Indicador em Modo Tara.")]
        [InlineData("digitrondgn", @"@012340\r", "Peso Instável.")]
        [InlineData("digitrondgn", @"L012340\r", "Peso Negativo.")]
        [InlineData("digitrondgn", @"T012340\r", "Sobrecarga ou Subcarga.")]
        [InlineData("digitrondgn", @"d012340\r", "Indicador em Modo Contadora.")]
        public void EstadoDoIndicadorInvalidaALeitura(string protocolo, string quadro, string mensagem) {
            SerialService servico = Le(protocolo, quadro);

            Assert.False(servico.leituraCorreta);
            Assert.Equal(mensagem, servico.mensagemStatus);
        }

        [Fact]
        public void ProtocoloNaoDependeDoEnderecoDoServidor() {
            using(new Indicador(@"D012340\r")) {
                // This file holds only the protocol and the port, so the read must not need
                // enderecoServidor or any other setting.
                File.WriteAllText("appAlbetor.xml", "<configuracao><protocoloBalanca>digitrondgn</protocoloBalanca><porta>" + Indicador.Porta + "</porta></configuracao>");
                SerialService servico = new SerialService();
                servico.LerSerial(0);
                servico.ProcessaProtocoloBalanca();

                Assert.Equal(12340, servico.peso);
            }

            // The second file has no protocoloBalanca or porta and the Indicador is already gone;
            // passing means neither call throws and peso stays 0.
            File.WriteAllText("appAlbetor.xml", "<configuracao><enderecoServidor>127.0.0.1</enderecoServidor></configuracao>");
            SerialService semProtocolo = new SerialService();
            semProtocolo.LerSerial(0);
            semProtocolo.ProcessaProtocoloBalanca();

            Assert.Equal(0, semProtocolo.peso);
        }

        [Fact]
        public void Toledop03IniciaComunicacaoNosPrimeirosCiclos() {
            // A valid frame with startup 5 still fails, so the status comes from the cycle count,
            // not from the frame.
            SerialService servico = Le("toledop03", @"\x020 0012340000000\rX", 5);

            Assert.False(servico.leituraCorreta);
            Assert.Equal("Iniciando comunicação com indicador de pesagem.", servico.mensagemStatus);
        }

        [Fact]
        public void PortaInexistenteDaErroDeLeituraEGravaLog() {
            // Deleting the log first makes NotEmpty prove that this failed read wrote it.
            File.Delete("log.txt");
            Apoio.EscreveConfiguracao("protocoloBalanca", "digitrondgn", "porta", "/tmp/portaInexistente");
            SerialService servico = new SerialService();

            servico.LerSerial(0);

            Assert.False(servico.leituraCorreta);
            Assert.Equal("Erro ao ler porta serial.", servico.mensagemStatus);
            Assert.NotEmpty(File.ReadAllLines("log.txt"));
        }

        [Fact]
        public void QuadroCurtoDaErroDeProtocolo() {
            // ST\r is far shorter than a weightechwt21i frame, so parsing fails as a whole and
            // peso keeps 0.
            SerialService servico = Le("weightechwt21i", @"ST\r");

            Assert.False(servico.leituraCorreta);
            Assert.Equal("Erro ao processar protocolo.", servico.mensagemStatus);
            Assert.Equal(0, servico.peso);
        }

        [Fact]
        public void SimulacaoDaPesoNasFaixasDosComentarios() {
            // The default settings select simulacaopeso; no Indicador runs, so the assertions
            // expect a weight without any data on the port.
            Apoio.EscreveConfiguracao();
            SerialService servico = new SerialService();
            servico.LerSerial(0);
            servico.ProcessaProtocoloBalanca();
            int peso = servico.peso;

            // The outcome depends on the clock, so both branches are accepted; for example 12400
            // passes as an even minute (12400 % 200 = 0) and 30300 as an odd one (30300 % 200 =
            // 100).
            if(servico.leituraCorreta) {
                // minutos pares: 10000 a 15800; ímpares: 30100 a 35900; de 200 em 200
                Assert.True((peso >= 10000 && peso <= 15800 && peso % 200 == 0) || (peso >= 30100 && peso <= 35900 && peso % 200 == 100), peso.ToString());
            } else {
                Assert.Equal("Peso instável.", servico.mensagemStatus);
                // An unstable read still leaves a weight, from 29000 to 29990 in steps of 10.
                Assert.True(peso >= 29000 && peso <= 29990 && peso % 10 == 0, peso.ToString());
            }
        }
    }
}
