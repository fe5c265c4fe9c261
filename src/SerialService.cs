/*
 * Reads one weight from a serial-port scale and decodes it with the protocol named in
 * appAlbetor.xml. A caller first invokes LerSerial on an instance. It opens the shared static port
 * with settings from the static properties, waits tempoLimite milliseconds and copies whatever
 * bytes arrived into buffer. ProcessaProtocoloBalanca on the same instance then dispatches to one
 * parser, which fills peso, leituraCorreta and mensagemStatus. Each byte-decoding parser sets
 * leituraCorreta to false for the status flags it recognises but still tries to parse the weight
 * digits. A parse failure is logged through Log.GravarLog and leaves peso at 0.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Xml;

namespace Display {
    /// <summary>
    /// Port settings are read from appAlbetor.xml on every property access, so edits to the file
    /// take effect on the next read without a restart.
    /// </summary>
    class SerialService {
        /// <summary>
        /// One port object is shared by every instance; its IsOpen state is how LerSerial detects
        /// that another read already holds the port.
        /// </summary>
        static SerialPort portaSerial = new SerialPort();
        /// <summary>
        /// Relative path, so it resolves against the process's current directory; every property
        /// getter reloads this file on each access.
        /// </summary>
        static string xmlfile = "appAlbetor.xml";

        /// <summary>
        /// Empty when the file or the tag is missing or blank; an empty value makes LerSerial skip
        /// the port and ProcessaProtocoloBalanca set peso to 0.
        /// </summary>
        public static string protocoloBalanca {
            get {
                string value = "";
                XmlDocument doc = new XmlDocument();

                if(File.Exists(xmlfile)) {
                    doc.Load(xmlfile);

                    if(doc.GetElementsByTagName("protocoloBalanca").Count > 0 &&
                        !String.IsNullOrEmpty(
                            doc.GetElementsByTagName("protocoloBalanca").Item(0).InnerText
                        )
                    ) {
                        value = doc.GetElementsByTagName("protocoloBalanca").Item(0).InnerText;
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Falls back to COM1 when the file, the tag or its text is missing.
        /// </summary>
        public static string porta {
            get {
                string value = "COM1";
                XmlDocument doc = new XmlDocument();

                if(File.Exists(xmlfile)) {
                    doc.Load(xmlfile);

                    if(doc.GetElementsByTagName("porta").Count > 0 &&
                        !String.IsNullOrEmpty(
                            doc.GetElementsByTagName("porta").Item(0).InnerText
                        )
                    ) {
                        value = doc.GetElementsByTagName("porta").Item(0).InnerText;
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Default 9600; a non-numeric value makes Convert.ToInt32 throw, which inside LerSerial is
        /// caught, logged and reported as a read error.
        /// </summary>
        public static int velocidade {
            get {
                int value = 9600;
                XmlDocument doc = new XmlDocument();

                if(File.Exists(xmlfile)) {
                    doc.Load(xmlfile);

                    if(doc.GetElementsByTagName("velocidade").Count > 0 &&
                        !String.IsNullOrEmpty(
                            doc.GetElementsByTagName("velocidade").Item(0).InnerText
                        )
                    ) {
                        value = Convert.ToInt32(
                            doc.GetElementsByTagName("velocidade").Item(0).InnerText
                        );
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Default of 8 data bits, with the same missing and non-numeric handling as velocidade.
        /// </summary>
        public static int bitsDados {
            get {
                int value = 8;
                XmlDocument doc = new XmlDocument();

                if(File.Exists(xmlfile)) {
                    doc.Load(xmlfile);

                    if(doc.GetElementsByTagName("bitsDados").Count > 0 &&
                        !String.IsNullOrEmpty(
                            doc.GetElementsByTagName("bitsDados").Item(0).InnerText
                        )
                    ) {
                        value = Convert.ToInt32(
                            doc.GetElementsByTagName("bitsDados").Item(0).InnerText
                        );
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Maps the Portuguese names by exact, case-sensitive match; any other text, an absent tag
        /// or an absent file gives Parity.None.
        /// </summary>
        public static Parity paridade {
            get {
                XmlDocument doc = new XmlDocument();

                if(File.Exists(xmlfile)) {
                    doc.Load(xmlfile);

                    if(doc.GetElementsByTagName("paridade").Count > 0) {
                        if(doc.GetElementsByTagName("paridade").Item(0).InnerText == "Nenhum") {
                            return Parity.None;
                        } else if(doc.GetElementsByTagName("paridade").Item(0).InnerText == "Par") {
                            return Parity.Even;
                        } else if(doc.GetElementsByTagName("paridade").Item(0).InnerText == "Impar") {
                            return Parity.Odd;
                        } else if(doc.GetElementsByTagName("paridade").Item(0).InnerText == "Marca") {
                            return Parity.Mark;
                        } else if(doc.GetElementsByTagName("paridade").Item(0).InnerText == "Espaco") {
                            return Parity.Space;
                        } else {
                            return Parity.None;
                        }
                    } else {
                        return Parity.None;
                    }
                } else {
                    return Parity.None;
                }
            }
        }

        /// <summary>
        /// Only the exact strings 2, 1.5 and 1 are recognised; everything else, including a missing
        /// tag or file, yields StopBits.One.
        /// </summary>
        public static StopBits bitsParada {
            get {
                XmlDocument doc = new XmlDocument();

                if(File.Exists(xmlfile)) {
                    doc.Load(xmlfile);

                    if(doc.GetElementsByTagName("bitsParada").Count > 0) {
                        if(
                            doc.GetElementsByTagName("bitsParada").Item(0).InnerText == "2"
                        ) {
                            return StopBits.Two;
                        } else if(
                            doc.GetElementsByTagName("bitsParada").Item(0).InnerText == "1.5"
                        ) {
                            return StopBits.OnePointFive;
                        } else if(
                            doc.GetElementsByTagName("bitsParada").Item(0).InnerText == "1"
                        ) {
                            return StopBits.One;
                        } else {
                            return StopBits.One;
                        }
                    } else {
                        return StopBits.One;
                    }
                } else {
                    return StopBits.One;
                }
            }
        }

        /// <summary>
        /// The text must match the Handshake member name exactly, or the Portuguese word for none;
        /// anything else gives Handshake.None.
        /// </summary>
        public static Handshake controleFluxo {
            get {
                XmlDocument doc = new XmlDocument();

                if(File.Exists(xmlfile)) {
                    doc.Load(xmlfile);

                    if(doc.GetElementsByTagName("controleFluxo").Count > 0) {
                        if(doc.GetElementsByTagName("controleFluxo").Item(0).InnerText == "Nenhum") {
                            return Handshake.None;
                        } else if(
                            doc.GetElementsByTagName("controleFluxo").Item(0).InnerText == "XOnXOff"
                        ) {
                            return Handshake.XOnXOff;
                        } else if(
                            doc.GetElementsByTagName("controleFluxo").Item(0).InnerText ==
                            "RequestToSend"
                        ) {
                            return Handshake.RequestToSend;
                        } else if(
                            doc.GetElementsByTagName("controleFluxo").Item(0).InnerText ==
                            "RequestToSendXOnXOff"
                        ) {
                            return Handshake.RequestToSendXOnXOff;
                        } else {
                            return Handshake.None;
                        }
                    } else {
                        return Handshake.None;
                    }
                } else {
                    return Handshake.None;
                }
            }
        }

        /// <summary>
        /// Milliseconds LerSerial sleeps between opening the port and reading, default 500; the
        /// scale must have sent its frame within this window, since only bytes already received are
        /// read.
        /// </summary>
        public static int tempoLimite {
            get {
                int value = 500;
                XmlDocument doc = new XmlDocument();

                if(File.Exists(xmlfile)) {
                    doc.Load(xmlfile);

                    if(doc.GetElementsByTagName("tempoLimite").Count > 0 &&
                        !String.IsNullOrEmpty(
                            doc.GetElementsByTagName("tempoLimite").Item(0).InnerText
                        )
                    ) {
                        value = Convert.ToInt32(
                            doc.GetElementsByTagName("tempoLimite").Item(0).InnerText
                        );
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// True means peso is a usable reading; it is set false by any recognised status condition
        /// or error, with the reason in mensagemStatus.
        /// </summary>
        public bool leituraCorreta;
        /// <summary>
        /// Never cleared by this class, so read it only when leituraCorreta is false; a message
        /// from an earlier call can remain.
        /// </summary>
        public string mensagemStatus = "";

        /// <summary>
        /// Weight in whole units as parsed from the frame; 0 after a parse failure or an unknown
        /// protocol.
        /// </summary>
        public int peso;

        /// <summary>
        /// Raw bytes from the last read on this instance; the parsers index into it at fixed
        /// offsets, so it must be filled before ProcessaProtocoloBalanca runs.
        /// </summary>
        private byte[] buffer;
        private int tamanhoBytes;

        public SerialService() {
        }

        /// <summary>
        /// Leaves its outcome in buffer, tamanhoBytes, leituraCorreta and mensagemStatus; for an
        /// empty protocol or simulacaopeso it does nothing and buffer keeps its previous contents.
        /// </summary>
        public void LerSerial(int startup) {
            leituraCorreta = true;

            // protocoloBalanca is evaluated outside the try, so a malformed XML file throws from
            // here to the caller.
            if(protocoloBalanca != "" && protocoloBalanca != "simulacaopeso") {
                try {
                    // verifica se a porta está aberta
                    if(!portaSerial.IsOpen) {
                        // configura a comunicação serial
                        portaSerial.PortName = porta;
                        portaSerial.BaudRate = velocidade;
                        portaSerial.DataBits = bitsDados;
                        portaSerial.Parity = paridade;
                        portaSerial.StopBits = bitsParada;
                        portaSerial.Handshake = controleFluxo;

                        // Envia sinal para T03
                        if(protocoloBalanca == "toledop03" && startup > 0) {
                            // For toledop03 with startup > 0 the configured speed is replaced by
                            // 2400 and the read is marked not correct, so the caller sees a
                            // start-up message instead of a usable reading from this call.
                            portaSerial.BaudRate = 2400;
                            leituraCorreta = false;
                            mensagemStatus = "Iniciando comunicação com indicador de pesagem.";
                        }

                        // abre a comunicação na serial
                        portaSerial.Open();

                        // aguarda o tempo limite para ler o buffer da balança
                        Thread.Sleep(tempoLimite);

                        // lê quantos bytes estão disponíveis
                        tamanhoBytes = portaSerial.BytesToRead;
                        // The array is sized from BytesToRead at that moment, so bytes arriving
                        // later are not captured; zero bytes give an empty buffer whose fixed
                        // offsets can throw in the parsers, where ProcessaProtocoloBalanca catches
                        // it.
                        buffer = new byte[tamanhoBytes];

                        // lê o buffer
                        portaSerial.Read(buffer, 0, tamanhoBytes);
                    } else {
                        // The shared port is already open, so this call reads nothing and buffer
                        // keeps what an earlier read left.
                        leituraCorreta = false;
                        mensagemStatus = "Porta serial ocupada.";
                    }

                    // fecha a porta da serial
                    portaSerial.Close();
                } catch(Exception e) {
                    // Logar mensagem
                    Log.GravarLog(e);
                    // Close runs again here so that a failure after Open does not leave the shared
                    // port open for the next call.
                    portaSerial.Close();

                    leituraCorreta = false;
                    mensagemStatus = "Erro ao ler porta serial.";
                }
            }
        }

        /// <summary>
        /// Must run after LerSerial on the same instance because it reads that instance's buffer;
        /// resetting leituraCorreta to true first means a false left by LerSerial is no longer
        /// visible after this call.
        /// </summary>
        public void ProcessaProtocoloBalanca() {
            leituraCorreta = true;

            try {
                if(protocoloBalanca == "alfa3101c") {
                    Alfa3101c();
                } else if(protocoloBalanca == "alfa3102c") {
                    Alfa3102c();
                } else if(protocoloBalanca == "toledop03") {
                    Toledop03();
                } else if(protocoloBalanca == "weightechwt21i") {
                    Weightechwt21i();
                } else if(protocoloBalanca == "saturnosbr140") {
                    Saturnosbr140();
                } else if(protocoloBalanca == "filizolaids") {
                    Filizolaids();
                } else if(protocoloBalanca == "digitrondgn") {
                    DigitronDGN(false);
                } else if(protocoloBalanca == "digitrondgnmini") {
                    DigitronDGN(true);
                } else if(protocoloBalanca == "simulacaopeso") {
                    SimulacaoPeso();
                } else {
                    // Unknown protocol name: weight 0, but leituraCorreta stays true.
                    peso = 0;
                }
            } catch(Exception e) {
                // Catches what the parsers throw outside their own try blocks, such as an index
                // past the end of a short buffer, or a null buffer when no read has filled it yet.
                Log.GravarLog(e);

                leituraCorreta = false;
                mensagemStatus = "Erro ao processar protocolo.";

                peso = 0;
            }
        }

        /// <summary>
        /// Finds the first 0x45 byte and copies the 12 bytes that start five positions after it; if
        /// no such byte exists, buffer2 stays all zero.
        /// </summary>
        private void Saturnosbr140() {
            byte[] buffer2 = new byte[12];

            for(int i = 0; i < tamanhoBytes; i++) {
                if(buffer[i] == 0x45) {
                    for(int t = 0; t < 12; t++) {
                        buffer2[t] = buffer[i + 5 + t];
                    }

                    break;
                }
            }

            // The two flag checks are independent; when both match, the second message replaces
            // the first.
            if(buffer2[7] == 0x4F) {
                leituraCorreta = false;
                mensagemStatus = "Peso instável.";
            }

            if(buffer2[8] == 0x42) {
                leituraCorreta = false;
                mensagemStatus = "Erro de posicionamento do veículo.";
            }

            try {
                // Weight is the six ASCII characters at buffer2 positions 1 to 6, parsed even when
                // a flag above was set.
                peso = Convert.ToInt32(Encoding.ASCII.GetString(buffer2, 1, 6));
            } catch(Exception ex) {
                Log.GravarLog(ex);

                peso = 0;
                leituraCorreta = false;
                mensagemStatus = "Não foi possível ler o peso. Ver log.";
            }
        }

        /// <summary>
        /// Expects an ASCII frame with a two-character status at offset 0, a two-character detail
        /// at offset 3 and an eight-character field at offset 6.
        /// </summary>
        private void Weightechwt21i() {
            string status = Encoding.ASCII.GetString(buffer, 0, 2);
            string detalhe = Encoding.ASCII.GetString(buffer, 3, 2);
            string dados = Encoding.ASCII.GetString(buffer, 6, 8);

            if(status == "OL") {
                leituraCorreta = false;
                mensagemStatus = "Pesagem em Sobrecarga.";
            } else if(status == "US") {
                leituraCorreta = false;
                mensagemStatus = "Peso instável.";
            } else if(status == "TW") {
                leituraCorreta = false;
                mensagemStatus = "Informando peso acumulado.";
            } else if(status == "TN") {
                leituraCorreta = false;
                mensagemStatus = "Informando número acumulado.";
            } else if(status == "ST") {
                // Only a stable reading whose detail is GS and whose first data character is not a
                // minus keeps leituraCorreta true.
                if(detalhe == "TR") {
                    leituraCorreta = false;
                    mensagemStatus = "Informando peso tara.";
                } else if(detalhe == "NT") { // NT - Nett (Liquid weight is displayed)
                    leituraCorreta = false;
                    mensagemStatus = "Informando peso líquido.";
                } else if(detalhe == "GS") {
                    if(dados[0] == '-') {
                        leituraCorreta = false;
                        mensagemStatus = "Peso negativo.";
                    }
                } else {
                    leituraCorreta = false;
                    mensagemStatus = "Informação da balança não suportada.";
                }
            } else {
                leituraCorreta = false;
                mensagemStatus = "Informação da balança não suportada.";
            }

            try {
                // Skips dados[0], the sign tested above, so a negative reading yields its
                // magnitude: for dados "-0012340" the substring "0012340" gives peso 12340.
                peso = Convert.ToInt32(dados.Substring(1, 7));
            } catch(Exception ex) {
                Log.GravarLog(ex);

                peso = 0;
                leituraCorreta = false;
                mensagemStatus = "Não foi possível ler o peso. Ver log.";
            }
        }

        private void Toledop03() {
            // TADF P03
            // Define um byte de tamanho 18
            byte[] buffer2 = new byte[18];

            // Percorre o buffer e, ao encontrar o byte de início,
            // copia a partir dessa posição a informação de interesse.
            for(int i = 0; i <= tamanhoBytes - 1; i++) {
                // buffer2[0] is the 0x02 byte itself and buffer2[2] the status byte; without any
                // 0x02 byte, buffer2 stays all zero.
                if(buffer[i] == 0x02) {
                    for(int t = 0; t <= 17; t++) {
                        buffer2[t] = buffer[i + t];
                    }

                    break;
                }
            }

            // BitArray index 0 is the least significant bit of the byte.
            BitArray status = new BitArray(new int[] { buffer2[2] });

            // Tested in the order bit 1, 3, 2, 0, so when several bits are set only the first
            // listed message is kept.
            if(status[1]) {
                leituraCorreta = false;
                mensagemStatus = "Peso negativo.";
            } else if(status[3]) {
                leituraCorreta = false;
                mensagemStatus = "Peso instável.";
            } else if(status[2]) {
                leituraCorreta = false;
                mensagemStatus = "Sobrecarga.";
            } else if(status[0]) {
                leituraCorreta = false;
                mensagemStatus = "Balança informando peso líquido.";
            }

            try {
                string textoPeso = Encoding.ASCII.GetString(buffer2);
                // Weight is characters 4 to 9 of the 18-character copy.
                peso = Convert.ToInt32(textoPeso.Substring(4, 6));
            } catch(Exception ex) {
                Log.GravarLog(ex);

                peso = 0;
                leituraCorreta = false;
                mensagemStatus = "Não foi possível ler o peso. Ver log.";
            }
        }

        private void Alfa3102c() {
            // buffer[1] carries the decimal-place count in bits 0 to 2 and the status flags in
            // bits 3 to 6.
            BitArray bits = new BitArray(new int[] { buffer[1] });

            // Válido somente para a Alfa 3102 "C"
            BitArray casaDecimal = new BitArray(3, false);
            casaDecimal[0] = bits[0];
            casaDecimal[1] = bits[1];
            casaDecimal[2] = bits[2];
            int[] casas = new int[1];
            // CopyTo packs the three bits into casas[0] with bit 0 lowest, giving a count from 0
            // to 7.
            casaDecimal.CopyTo(casas, 0);

            if(bits[3]) {
                leituraCorreta = false;
                mensagemStatus = "Peso negativo.";
            } else if(bits[4]) {
                leituraCorreta = false;
                mensagemStatus = "Peso instável.";
            } else if(bits[5]) {
                leituraCorreta = false;
                mensagemStatus = "Balança em estado de saturação.";
            } else if(bits[6]) {
                leituraCorreta = false;
                mensagemStatus = "Peso lido maior que o limite. Sobrecarga.";
            }

            try {
                // Five characters from offset 3 of the whole buffer decoded as ASCII.
                string textoPeso = Encoding.ASCII.GetString(buffer).Substring(3, 5);
                // Example: text "01234" with casas[0] = 2 becomes "012.34", parsed with the
                // invariant culture to 12.34, then Convert.ToInt32 rounds it to 12; a count above
                // 5 gives a negative Insert index and lands in the catch.
                peso = Convert.ToInt32(Convert.ToDecimal(textoPeso.Insert(textoPeso.Length - casas[0], "."), System.Globalization.CultureInfo.InvariantCulture));
            } catch(Exception ex) {
                Log.GravarLog(ex);

                peso = 0;
                leituraCorreta = false;
                mensagemStatus = "Não foi possível ler o peso. Ver log.";
            }
        }

        private void Alfa3101c() {
            // Status comes from fixed bytes at the frame start, tested in order; the first match
            // sets the message.
            if(buffer[0] == 0x53 && buffer[1] == 0x4F) {
                leituraCorreta = false;
                mensagemStatus = "Sobrecarga.";
            } else if(buffer[0] == 0x53 && buffer[1] == 0x41) {
                leituraCorreta = false;
                mensagemStatus = "Saturação";
            } else if(buffer[0] == 0x2A && buffer[1] == 0x2A) {
                leituraCorreta = false;
                mensagemStatus = "Peso instável.";
            } else if(buffer[3] == 0x2D) {
                leituraCorreta = false;
                mensagemStatus = "Peso negativo.";
            } else if(buffer[1] == 0x4C) {
                leituraCorreta = false;
                mensagemStatus = "Balança informando peso líquido.";
            }

            try {
                // Weight is the six ASCII characters at offsets 4 to 9, parsed whatever status was
                // found.
                peso = Convert.ToInt32(Encoding.ASCII.GetString(buffer, 4, 6));
            } catch(Exception ex) {
                Log.GravarLog(ex);

                peso = 0;
                leituraCorreta = false;
                mensagemStatus = "Não foi possível ler o peso. Ver log.";
            }
        }

        private void Filizolaids() {
            // Status byte is buffer[2]; bits 1, 3 and 2 are tested in that order, so only one
            // message is kept.
            BitArray bits = new BitArray(new int[] { buffer[2] });

            if(bits[1]) {
                leituraCorreta = false;
                mensagemStatus = "Peso negativo.";
            } else if(bits[3]) {
                leituraCorreta = false;
                mensagemStatus = "Peso instável.";
            } else if(bits[2]) {
                leituraCorreta = false;
                mensagemStatus = "Sobrecarga.";
            }

            try {
                string textoPeso = Encoding.ASCII.GetString(buffer);
                // Weight is characters 4 to 9 of the whole buffer decoded as ASCII.
                peso = Convert.ToInt32(textoPeso.Substring(4, 6));
            } catch(Exception ex) {
                Log.GravarLog(ex);

                peso = 0;
                leituraCorreta = false;
                mensagemStatus = "Não foi possível ler o peso. Ver log.";
            }
        }

        private void DigitronDGN(bool mini) {
            // Status comes from buffer[0]; bit 2 must be set for a stable reading, while bits 0,
            // 3, 4 and 5 each mark an unusable state.
            BitArray bits = new BitArray(new int[] { buffer[0] });

            if(bits[0]) {
                leituraCorreta = false;
                mensagemStatus = "Indicador em Modo Tara.";
            } else if(!bits[2]) {
                leituraCorreta = false;
                mensagemStatus = "Peso Instável.";
            } else if(bits[3]) {
                leituraCorreta = false;
                mensagemStatus = "Peso Negativo.";
            } else if(bits[4]) {
                leituraCorreta = false;
                mensagemStatus = "Sobrecarga ou Subcarga.";
            } else if(bits[5]) {
                leituraCorreta = false;
                mensagemStatus = "Indicador em Modo Contadora.";
            }

            try {
                string textoPeso = Encoding.ASCII.GetString(buffer);

                // The mini variant carries five weight digits after the status byte, the standard
                // one six.
                if(mini) {
                    peso = Convert.ToInt32(textoPeso.Substring(1, 5));
                } else {
                    peso = Convert.ToInt32(textoPeso.Substring(1, 6));
                }
            } catch(Exception ex) {
                Log.GravarLog(ex);

                peso = 0;
                leituraCorreta = false;
                mensagemStatus = "Não foi possível ler o peso. Ver log.";
            }
        }

        /// <summary>
        /// Builds a weight from the clock without touching buffer, so it needs no prior read.
        /// </summary>
        private void SimulacaoPeso() {
            Random rnd = new Random();

            // Seconds ending in 6 to 9 give an unstable reading, e.g. second 37: 7 - 5 = 2 > 0;
            // its weight lies between 29000 and 29990 because Next(400, 500) returns 400 to 499.
            if(DateTime.Now.Second % 10 - 5 > 0) {
                leituraCorreta = false;
                mensagemStatus = "Peso instável.";

                peso = 25000 + (rnd.Next(400, 500) * 10);
            } else {
                // Stable weights follow the minute: minute 15 is odd and gives 31500, minute 20 is
                // even and gives 12000.
                if(DateTime.Now.Minute % 2 > 0) {
                    peso = 30000 + (DateTime.Now.Minute * 100);
                } else {
                    peso = 10000 + (DateTime.Now.Minute * 100);
                }
            }
        }
    }
}
