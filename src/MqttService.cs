using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Display {
    /// <summary>
    /// Publishes to an MQTT 3.1.1 broker on port 1883 of enderecoServidor over one TCP
    /// connection: CONNECT with a clean session, PUBLISH at QoS 0 and DISCONNECT.
    /// </summary>
    class MqttService {
        static int portaMqtt = 1883;

        private string enderecoServidor;
        private TcpClient cliente;

        /// <summary>
        /// Only keeps the address; Conectar opens the connection.
        /// </summary>
        public MqttService(string enderecoServidor) {
            this.enderecoServidor = enderecoServidor;
        }

        /// <summary>
        /// Throws when the broker cannot be reached or its CONNACK refuses the connection.
        /// </summary>
        public void Conectar() {
            TcpClient novoCliente = new TcpClient();

            try {
                novoCliente.Connect(enderecoServidor, portaMqtt);
                NetworkStream novoFluxo = novoCliente.GetStream();
                novoFluxo.ReadTimeout = 5000;

                // CONNECT: protocolo MQTT nível 4, sessão limpa, sem keep alive, e o id do cliente
                MemoryStream corpo = new MemoryStream();
                EscreveTexto(corpo, "MQTT");
                corpo.Write(new byte[] { 4, 0x02, 0, 0 }, 0, 4);
                EscreveTexto(corpo, "Display" + Guid.NewGuid().ToString("N").Substring(0, 16));
                EnviaPacote(novoFluxo, 0x10, corpo.ToArray());

                // CONNACK: tipo, tamanho, flags e código de retorno (0 aceita)
                byte[] resposta = new BinaryReader(novoFluxo).ReadBytes(4);

                if(resposta.Length < 4 || resposta[0] != 0x20 || resposta[3] != 0) {
                    throw new IOException("Servidor MQTT recusou a conexão.");
                }

                cliente = novoCliente;
            } catch(Exception) {
                novoCliente.Close();
                throw;
            }
        }

        public bool EstaConectado() {
            return cliente != null && cliente.Connected;
        }

        /// <summary>
        /// A failed write is logged and drops the connection, so the next tick connects again.
        /// </summary>
        public void Publicar(string topico, string mensagem) {
            try {
                MemoryStream corpo = new MemoryStream();
                EscreveTexto(corpo, topico);
                byte[] dados = Encoding.UTF8.GetBytes(mensagem);
                corpo.Write(dados, 0, dados.Length);
                EnviaPacote(cliente.GetStream(), 0x30, corpo.ToArray());
            } catch(Exception e) {
                Log.GravarLog(e);

                FechaConexao();
            }
        }

        public void Desconectar() {
            try {
                EnviaPacote(cliente.GetStream(), 0xE0, new byte[0]);
            } catch(Exception e) {
                Log.GravarLog(e);
            }

            FechaConexao();
        }

        private void FechaConexao() {
            if(cliente != null) {
                cliente.Close();
            }

            cliente = null;
        }

        /// <summary>
        /// Writes the packet type, the remaining length in 7-bit groups (low group first, high
        /// bit set while more follow) and the body.
        /// </summary>
        private static void EnviaPacote(NetworkStream destino, byte tipo, byte[] corpo) {
            MemoryStream pacote = new MemoryStream();
            pacote.WriteByte(tipo);
            int tamanho = corpo.Length;

            do {
                byte digito = (byte)(tamanho % 128);
                tamanho /= 128;

                if(tamanho > 0) {
                    digito |= 0x80;
                }

                pacote.WriteByte(digito);
            } while(tamanho > 0);

            pacote.Write(corpo, 0, corpo.Length);
            destino.Write(pacote.ToArray(), 0, (int)pacote.Length);
        }

        /// <summary>
        /// An MQTT string: its UTF-8 length in two bytes, high byte first, then the bytes.
        /// </summary>
        private static void EscreveTexto(MemoryStream destino, string texto) {
            byte[] dados = Encoding.UTF8.GetBytes(texto);
            destino.WriteByte((byte)(dados.Length >> 8));
            destino.WriteByte((byte)dados.Length);
            destino.Write(dados, 0, dados.Length);
        }
    }
}
