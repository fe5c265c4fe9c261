/*
 * Binds a settings form to an XML file by convention: the constructor builds the controls and
 * loads the file into them, and Salvar writes them back and closes. Loading and saving both walk
 * only the direct children of caixaConfiguracao and act on those with a Tag, so a new setting
 * needs a control in that group box whose Tag is its element name. Lookup takes the first element
 * of that name anywhere in the document, not only under the root. Labels and buttons have no Tag
 * and are skipped.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Display {
    /// <summary>
    /// Shows and edits the settings in appAlbetor.xml; each field's Tag names its element.
    /// Opened by TelaAutenticacao after a matching password.
    /// </summary>
    public class TelaConfiguracao: Form {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// A relative name, so the file is read and written in the process's working directory.
        /// </summary>
        private static string xmlfile = "appAlbetor.xml";

        private GroupBox caixaConfiguracao;
        private Button botaoCancelar;
        private Button botaoSalvar;
        private Label labelEnderecoServidor;
        private TextBox campoEnderecoServidor;
        private Label labelTopicoServidor;
        private TextBox campoTopicoServidor;
        private Label labelProtocoloBalanca;
        private ComboBox campoProtocoloBalanca;
        private Label labelPorta;
        private TextBox campoPorta;
        private Label labelVelocidade;
        private TextBox campoVelocidade;
        private Label labelBitsDados;
        private TextBox campoBitsDados;
        private Label labelParidade;
        private ComboBox campoParidade;
        private Label labelBitsParada;
        private ComboBox campoBitsParada;
        private Label labelControleFluxo;
        private ComboBox campoControleFluxo;
        private Label labelTempoLimite;
        private TextBox campoTempoLimite;

        public TelaConfiguracao() {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the fields and sets the Tags that
            // this walk reads.
            carregaConfiguracao();
        }

        /// <summary>
        /// Fills each field with its element's text; a missing file or element leaves it empty.
        /// </summary>
        private void carregaConfiguracao() {
            XmlDocument doc = new XmlDocument();

            if(File.Exists(xmlfile)) {
                doc.Load(xmlfile);
            }

            foreach(Control campo in caixaConfiguracao.Controls) {
                if(campo.Tag != null) {
                    XmlNodeList nos = doc.GetElementsByTagName((string)campo.Tag);
                    campo.Text = nos.Count > 0 ? nos.Item(0).InnerText : "";
                }
            }
        }

        /// <summary>
        /// Writes every field into its element, adding the elements that are missing, and closes.
        /// An empty field is written empty, so its reader falls back to its default.
        /// </summary>
        private void botaoSalvar_Click(
            object sender,
            EventArgs e
        ) {
            XmlDocument doc = new XmlDocument();

            if(File.Exists(xmlfile)) {
                doc.Load(xmlfile);
            } else {
                // A new file gets a configuracao root so that DocumentElement below has somewhere
                // to append the fields.
                doc.AppendChild(doc.CreateElement("configuracao"));
            }

            foreach(Control campo in caixaConfiguracao.Controls) {
                if(campo.Tag != null) {
                    XmlNodeList nos = doc.GetElementsByTagName((string)campo.Tag);
                    XmlNode no = nos.Count > 0 ? nos.Item(0) : doc.DocumentElement.AppendChild(doc.CreateElement((string)campo.Tag));
                    no.InnerText = campo.Text;
                }
            }

            // Saving comes before Close, so if Save throws the form stays open.
            doc.Save(xmlfile);
            Close();
        }

        private void botaoCancelar_Click(
            object sender,
            EventArgs e
        ) {
            Close();
        }

        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The Tags set here are the XML element names; AcceptButton and CancelButton make Enter
        /// save and Escape cancel.
        /// </summary>
        private void InitializeComponent() {
            caixaConfiguracao = new GroupBox();
            botaoCancelar = new Button();
            botaoSalvar = new Button();
            labelEnderecoServidor = new Label();
            campoEnderecoServidor = new TextBox();
            labelTopicoServidor = new Label();
            campoTopicoServidor = new TextBox();
            labelProtocoloBalanca = new Label();
            campoProtocoloBalanca = new ComboBox();
            labelPorta = new Label();
            campoPorta = new TextBox();
            labelVelocidade = new Label();
            campoVelocidade = new TextBox();
            labelBitsDados = new Label();
            campoBitsDados = new TextBox();
            labelParidade = new Label();
            campoParidade = new ComboBox();
            labelBitsParada = new Label();
            campoBitsParada = new ComboBox();
            labelControleFluxo = new Label();
            campoControleFluxo = new ComboBox();
            labelTempoLimite = new Label();
            campoTempoLimite = new TextBox();
            caixaConfiguracao.SuspendLayout();
            SuspendLayout();
            // 
            // caixaConfiguracao
            // 
            caixaConfiguracao.Controls.Add(labelEnderecoServidor);
            caixaConfiguracao.Controls.Add(campoEnderecoServidor);
            caixaConfiguracao.Controls.Add(labelTopicoServidor);
            caixaConfiguracao.Controls.Add(campoTopicoServidor);
            caixaConfiguracao.Controls.Add(labelProtocoloBalanca);
            caixaConfiguracao.Controls.Add(campoProtocoloBalanca);
            caixaConfiguracao.Controls.Add(labelPorta);
            caixaConfiguracao.Controls.Add(campoPorta);
            caixaConfiguracao.Controls.Add(labelVelocidade);
            caixaConfiguracao.Controls.Add(campoVelocidade);
            caixaConfiguracao.Controls.Add(labelBitsDados);
            caixaConfiguracao.Controls.Add(campoBitsDados);
            caixaConfiguracao.Controls.Add(labelParidade);
            caixaConfiguracao.Controls.Add(campoParidade);
            caixaConfiguracao.Controls.Add(labelBitsParada);
            caixaConfiguracao.Controls.Add(campoBitsParada);
            caixaConfiguracao.Controls.Add(labelControleFluxo);
            caixaConfiguracao.Controls.Add(campoControleFluxo);
            caixaConfiguracao.Controls.Add(labelTempoLimite);
            caixaConfiguracao.Controls.Add(campoTempoLimite);
            caixaConfiguracao.Controls.Add(botaoCancelar);
            caixaConfiguracao.Controls.Add(botaoSalvar);
            caixaConfiguracao.Location = new Point(13, 13);
            caixaConfiguracao.Name = "caixaConfiguracao";
            caixaConfiguracao.Size = new Size(417, 428);
            caixaConfiguracao.TabIndex = 0;
            caixaConfiguracao.TabStop = false;
            caixaConfiguracao.Text = "Configurações";
            // 
            // labelEnderecoServidor
            // 
            labelEnderecoServidor.AutoSize = true;
            labelEnderecoServidor.Location = new Point(6, 30);
            labelEnderecoServidor.Name = "labelEnderecoServidor";
            labelEnderecoServidor.TabIndex = 0;
            labelEnderecoServidor.Text = "Endereço do Servidor:";
            // 
            // campoEnderecoServidor
            // 
            campoEnderecoServidor.Location = new Point(185, 30);
            campoEnderecoServidor.Name = "campoEnderecoServidor";
            campoEnderecoServidor.Size = new Size(216, 26);
            campoEnderecoServidor.TabIndex = 1;
            campoEnderecoServidor.Tag = "enderecoServidor";
            // 
            // labelTopicoServidor
            // 
            labelTopicoServidor.AutoSize = true;
            labelTopicoServidor.Location = new Point(6, 64);
            labelTopicoServidor.Name = "labelTopicoServidor";
            labelTopicoServidor.TabIndex = 2;
            labelTopicoServidor.Text = "Tópico do Servidor:";
            // 
            // campoTopicoServidor
            // 
            campoTopicoServidor.Location = new Point(185, 64);
            campoTopicoServidor.Name = "campoTopicoServidor";
            campoTopicoServidor.Size = new Size(216, 26);
            campoTopicoServidor.TabIndex = 3;
            campoTopicoServidor.Tag = "topicoServidor";
            // 
            // labelProtocoloBalanca
            // 
            labelProtocoloBalanca.AutoSize = true;
            labelProtocoloBalanca.Location = new Point(6, 98);
            labelProtocoloBalanca.Name = "labelProtocoloBalanca";
            labelProtocoloBalanca.TabIndex = 4;
            labelProtocoloBalanca.Text = "Protocolo da Balança:";
            // 
            // campoProtocoloBalanca
            // 
            campoProtocoloBalanca.Items.AddRange(new object[] {
                "alfa3101c",
                "alfa3102c",
                "toledop03",
                "weightechwt21i",
                "saturnosbr140",
                "filizolaids",
                "digitrondgn",
                "digitrondgnmini",
                "simulacaopeso"
            });
            campoProtocoloBalanca.Location = new Point(185, 98);
            campoProtocoloBalanca.Name = "campoProtocoloBalanca";
            campoProtocoloBalanca.Size = new Size(216, 26);
            campoProtocoloBalanca.TabIndex = 5;
            campoProtocoloBalanca.Tag = "protocoloBalanca";
            // 
            // labelPorta
            // 
            labelPorta.AutoSize = true;
            labelPorta.Location = new Point(6, 132);
            labelPorta.Name = "labelPorta";
            labelPorta.TabIndex = 6;
            labelPorta.Text = "Porta Serial:";
            // 
            // campoPorta
            // 
            campoPorta.Location = new Point(185, 132);
            campoPorta.Name = "campoPorta";
            campoPorta.Size = new Size(216, 26);
            campoPorta.TabIndex = 7;
            campoPorta.Tag = "porta";
            // 
            // labelVelocidade
            // 
            labelVelocidade.AutoSize = true;
            labelVelocidade.Location = new Point(6, 166);
            labelVelocidade.Name = "labelVelocidade";
            labelVelocidade.TabIndex = 8;
            labelVelocidade.Text = "Velocidade:";
            // 
            // campoVelocidade
            // 
            campoVelocidade.Location = new Point(185, 166);
            campoVelocidade.Name = "campoVelocidade";
            campoVelocidade.Size = new Size(216, 26);
            campoVelocidade.TabIndex = 9;
            campoVelocidade.Tag = "velocidade";
            // 
            // labelBitsDados
            // 
            labelBitsDados.AutoSize = true;
            labelBitsDados.Location = new Point(6, 200);
            labelBitsDados.Name = "labelBitsDados";
            labelBitsDados.TabIndex = 10;
            labelBitsDados.Text = "Bits de Dados:";
            // 
            // campoBitsDados
            // 
            campoBitsDados.Location = new Point(185, 200);
            campoBitsDados.Name = "campoBitsDados";
            campoBitsDados.Size = new Size(216, 26);
            campoBitsDados.TabIndex = 11;
            campoBitsDados.Tag = "bitsDados";
            // 
            // labelParidade
            // 
            labelParidade.AutoSize = true;
            labelParidade.Location = new Point(6, 234);
            labelParidade.Name = "labelParidade";
            labelParidade.TabIndex = 12;
            labelParidade.Text = "Paridade:";
            // 
            // campoParidade
            // 
            campoParidade.Items.AddRange(new object[] {
                "Nenhum",
                "Par",
                "Impar",
                "Marca",
                "Espaco"
            });
            campoParidade.Location = new Point(185, 234);
            campoParidade.Name = "campoParidade";
            campoParidade.Size = new Size(216, 26);
            campoParidade.TabIndex = 13;
            campoParidade.Tag = "paridade";
            // 
            // labelBitsParada
            // 
            labelBitsParada.AutoSize = true;
            labelBitsParada.Location = new Point(6, 268);
            labelBitsParada.Name = "labelBitsParada";
            labelBitsParada.TabIndex = 14;
            labelBitsParada.Text = "Bits de Parada:";
            // 
            // campoBitsParada
            // 
            campoBitsParada.Items.AddRange(new object[] {
                "1",
                "1.5",
                "2"
            });
            campoBitsParada.Location = new Point(185, 268);
            campoBitsParada.Name = "campoBitsParada";
            campoBitsParada.Size = new Size(216, 26);
            campoBitsParada.TabIndex = 15;
            campoBitsParada.Tag = "bitsParada";
            // 
            // labelControleFluxo
            // 
            labelControleFluxo.AutoSize = true;
            labelControleFluxo.Location = new Point(6, 302);
            labelControleFluxo.Name = "labelControleFluxo";
            labelControleFluxo.TabIndex = 16;
            labelControleFluxo.Text = "Controle de Fluxo:";
            // 
            // campoControleFluxo
            // 
            campoControleFluxo.Items.AddRange(new object[] {
                "Nenhum",
                "XOnXOff",
                "RequestToSend",
                "RequestToSendXOnXOff"
            });
            campoControleFluxo.Location = new Point(185, 302);
            campoControleFluxo.Name = "campoControleFluxo";
            campoControleFluxo.Size = new Size(216, 26);
            campoControleFluxo.TabIndex = 17;
            campoControleFluxo.Tag = "controleFluxo";
            // 
            // labelTempoLimite
            // 
            labelTempoLimite.AutoSize = true;
            labelTempoLimite.Location = new Point(6, 336);
            labelTempoLimite.Name = "labelTempoLimite";
            labelTempoLimite.TabIndex = 18;
            labelTempoLimite.Text = "Tempo Limite (ms):";
            // 
            // campoTempoLimite
            // 
            campoTempoLimite.Location = new Point(185, 336);
            campoTempoLimite.Name = "campoTempoLimite";
            campoTempoLimite.Size = new Size(216, 26);
            campoTempoLimite.TabIndex = 19;
            campoTempoLimite.Tag = "tempoLimite";
            // 
            // botaoCancelar
            // 
            botaoCancelar.Location = new Point(169, 376);
            botaoCancelar.Name = "botaoCancelar";
            botaoCancelar.Size = new Size(113, 42);
            botaoCancelar.TabIndex = 21;
            botaoCancelar.Text = "Cancelar";
            botaoCancelar.UseVisualStyleBackColor = true;
            botaoCancelar.Click += botaoCancelar_Click;
            // 
            // botaoSalvar
            // 
            botaoSalvar.Location = new Point(288, 376);
            botaoSalvar.Name = "botaoSalvar";
            botaoSalvar.Size = new Size(113, 42);
            botaoSalvar.TabIndex = 20;
            botaoSalvar.Text = "Salvar";
            botaoSalvar.UseVisualStyleBackColor = true;
            botaoSalvar.Click += botaoSalvar_Click;
            // 
            // TelaConfiguracao
            // 
            AcceptButton = botaoSalvar;
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = botaoCancelar;
            ClientSize = new Size(442, 453);
            Controls.Add(caixaConfiguracao);
            Name = "TelaConfiguracao";
            Text = "Configuração";
            caixaConfiguracao.ResumeLayout(false);
            caixaConfiguracao.PerformLayout();
            ResumeLayout(false);
        }
    }
}
