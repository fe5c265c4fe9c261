using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

// The tests share appAlbetor.xml and log.txt in the working directory and SerialService's one port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Display.Tests {
    static class Apoio {
        /// <summary>
        /// Writes appAlbetor.xml with every setting, the simulation protocol, the test port and a
        /// 100 ms tempoLimite, changed by the name and value pairs given.
        /// </summary>
        public static void EscreveConfiguracao(params string[] alteracoes) {
            Dictionary<string, string> valores = new Dictionary<string, string> {
                { "enderecoServidor", "127.0.0.1" },
                { "topicoServidor", "balanca_teste" },
                { "protocoloBalanca", "simulacaopeso" },
                { "porta", Indicador.Porta },
                { "velocidade", "9600" },
                { "bitsDados", "8" },
                { "paridade", "Nenhum" },
                { "bitsParada", "1" },
                { "controleFluxo", "Nenhum" },
                { "tempoLimite", "100" }
            };

            for(int i = 0; i < alteracoes.Length; i += 2) {
                valores[alteracoes[i]] = alteracoes[i + 1];
            }

            new XElement("configuracao", valores.Select(v => new XElement(v.Key, v.Value))).Save("appAlbetor.xml");
        }

        /// <summary>
        /// Runs a new window as Program does, on a thread of its own so that its timer ends with
        /// it; antes sees the window before it runs. Closes it after the given time and returns
        /// what campoPeso and the status line showed then.
        /// </summary>
        public static string[] RodaTelaPrincipal(int milissegundos, Action<TelaPrincipal> antes = null) {
            string[] mostrado = null;
            Exception erro = null;
            Thread interfaceGrafica = new Thread(() => {
                try {
                    TelaPrincipal tela = new TelaPrincipal();
                    antes?.Invoke(tela);
                    System.Windows.Forms.Timer fim = new System.Windows.Forms.Timer { Interval = milissegundos };

                    fim.Tick += (s, e) => {
                        fim.Stop();
                        mostrado = new[] {
                            tela.Controls["campoPeso"].Text,
                            ((StatusStrip)tela.Controls["campoStatus"]).Items[0].Text
                        };
                        tela.Close();
                    };
                    fim.Start();
                    Application.Run(tela);
                } catch(Exception e) {
                    erro = e;
                }
            });

            interfaceGrafica.SetApartmentState(ApartmentState.STA);
            interfaceGrafica.Start();
            interfaceGrafica.Join();

            if(erro != null) {
                ExceptionDispatchInfo.Capture(erro).Throw();
            }

            return mostrado;
        }
    }

    /// <summary>
    /// Runs stubs/indicador.py, which sends the frame over a pseudo-terminal linked at Porta.
    /// </summary>
    sealed class Indicador: IDisposable {
        public const string Porta = "/tmp/ttyBalancaTeste";
        private Process processo;

        public Indicador(string quadro) {
            File.Delete(Porta);
            processo = Process.Start(new ProcessStartInfo("python3", "indicador.py " + Porta + " \"" + quadro + "\"") { UseShellExecute = false });

            for(int i = 0; i < 50 && !File.Exists(Porta); i++) {
                Thread.Sleep(100);
            }

            Thread.Sleep(300);
        }

        public void Dispose() {
            processo.Kill();
            processo.WaitForExit();
        }
    }
}
