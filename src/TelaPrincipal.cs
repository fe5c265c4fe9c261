/*
 * Shows a scale's weight in a window and sends it over MQTT. The constructor builds the MQTT
 * client from the XML config, creates the controls, then reads the timer interval from the same
 * file. Load starts a Windows Forms timer that runs Pesagem on each tick. Pesagem reads the scale
 * through a new SerialService, counts how many correct ticks gave the same weight and calls
 * PublicaPeso, which publishes or tries to reconnect. The Configurar button rebuilds the client
 * after its dialog, and closing the form disconnects and asks windowed mosquitto processes to
 * close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Display
{
    public class TelaPrincipal : Form
    {
        MqttService servicoMqtt;

        /// <summary>
        /// Weight shown on screen; it starts at 0, so a first positive reading counts as a change.
        /// </summary>
        private int ultimoPeso;
        /// <summary>
        /// Number of correct ticks since the weight last changed; reset to 0 whenever the weight
        /// changes.
        /// </summary>
        private int leituras;
        private int intervaloAtualizacao;
        private string topicoMqttService;
        /// <summary>
        /// Passed to LerSerial and then lowered by one on every tick, with no lower bound.
        /// </summary>
        public int startup;

        private IContainer components;
        private StatusStrip campoStatus;
        private ToolStripStatusLabel labelCampoStatus;
        private Label campoPeso;
        private PictureBox campoLogo;
        private Label campoSubtitulo;
        private Button botaoConfig;
        private Label campoKg;

        public TelaPrincipal()
        {
            // Only reads the config and sets fields, so it can run before the controls exist.
            InicializarMqttService();

            InitializeComponent();

            ultimoPeso = 0;
            leituras = 0;
            startup = 5;

            // Stays at 500 ms when the file, the tempoLimite element or its text is missing.
            intervaloAtualizacao = 500;
            AtualizaIntervaloAtualizacao();

        }

        void AtualizaIntervaloAtualizacao(){

            XmlDocument xdoc = new XmlDocument();

            if (File.Exists(xmlfile))
            {
                xdoc.Load(xmlfile);
                if (xdoc.GetElementsByTagName("tempoLimite").Count > 0 && !String.IsNullOrEmpty(xdoc.GetElementsByTagName("tempoLimite").Item(0).InnerText))
                {
                    // Text that is not a number makes Convert.ToInt32 throw here, and nothing in
                    // the constructor catches it.
                    intervaloAtualizacao = Convert.ToInt32(xdoc.GetElementsByTagName("tempoLimite").Item(0).InnerText);
                }

            }
        }

        //Eventos

        private void TelaPrincipal_Load(object sender, EventArgs e)
        {
            System.Windows.Forms.Timer monitoraDados = new System.Windows.Forms.Timer();

            monitoraDados.Tick += new EventHandler(Pesagem);
            // The interval is read once, so a value changed later in the config does not change
            // the running timer.
            monitoraDados.Interval = intervaloAtualizacao;

            //Monitora dados

            monitoraDados.Start();
        }

        private void Fechar(object sender, FormClosingEventArgs e)
        {

            if (servicoMqtt.EstaConectado()){
                servicoMqtt.Desconectar();
                labelCampoStatus.Text = "Status: Desconectado do Servidor.";
            }
            labelCampoStatus.Text = "Status: Fechando o Programa.";

            // Only asks processes named mosquitto to close their main window; one without a window
            // keeps running (Mono's CloseMainWindow would end it, so it is asked only with a window).
            System.Diagnostics.Process[] processos = System.Diagnostics.Process.GetProcessesByName("mosquitto");

            foreach (System.Diagnostics.Process processoEncontrado in processos)
            {
                if (processoEncontrado.MainWindowHandle != IntPtr.Zero)
                {
                    processoEncontrado.CloseMainWindow();
                }
            }


            // Mono's Application.Exit raises FormClosing again; only the first close calls it.
            if (e.CloseReason != CloseReason.ApplicationExitCall)
            {
                Application.Exit();
            }

        }

        //Metodos

        private void Pesagem(object sender, EventArgs e)
        {

            // Método de pesagem

            SerialService servicoSerial = new SerialService();

            servicoSerial.LerSerial(startup);
            startup -= 1;

            // Checked in two stages: LerSerial can fail the read, and ProcessaProtocoloBalanca can
            // clear leituraCorreta afterwards.
            if (servicoSerial.leituraCorreta == true)
            {
                servicoSerial.ProcessaProtocoloBalanca();

                if (servicoSerial.leituraCorreta == false)
                {
                    labelCampoStatus.Text = "Status: " + servicoSerial.mensagemStatus; //Exibir erro
                    campoPeso.ForeColor = Color.White;
                }
            }
             else {
                labelCampoStatus.Text = "Status: " + servicoSerial.mensagemStatus; //Exibir erro
                campoPeso.ForeColor = Color.White;
             }

            // This runs even when the read failed, so ultimoPeso takes whatever peso the failed
            // service holds.
            if (ultimoPeso != servicoSerial.peso)
            {
                ultimoPeso = servicoSerial.peso;
                leituras = 0;
            }

            if (servicoSerial.leituraCorreta == true)
            {

                campoPeso.ForeColor = Color.White;

                if (ultimoPeso > 0)
                {
                    labelCampoStatus.Text = "Status: Peso estável. Validando.";
                }
                else if (ultimoPeso == 0)
                {
                    labelCampoStatus.Text = "Status: Aguardando pesagem.";
                }

                // After the assignment above this is always true, so every correct tick adds one.
                // For example, correct readings of 10, 10, 10 give 0→1, then 2, then 3, and the
                // third tick publishes.
                if (ultimoPeso == servicoSerial.peso)
                {
                    leituras++;
                }

                // Once three correct ticks match, every further correct tick with the same
                // positive weight publishes again.
                if (ultimoPeso > 0 && leituras >= 3)
                {
                    PublicaPeso(true);
                }

            }

            campoPeso.Text = ultimoPeso.ToString();
            // Runs on every tick, so the auxiliary topic gets each value. When disconnected, a
            // tick that also called PublicaPeso(true) tries to connect twice.
            PublicaPeso(false);
        }

        private void PublicaPeso(bool valido)
        {
            // When not connected, this call only tries to connect; the weight is not published
            // until a later tick.
            if (servicoMqtt.EstaConectado())
            {
                if (valido){
                    servicoMqtt.Publicar(topicoMqttService, ultimoPeso.ToString());
                    labelCampoStatus.Text = "Status: Peso enviado ao servidor.";
                    campoPeso.ForeColor = Color.LightGreen;
                }
                else
                {
                    // The auxiliary topic is the main topic plus "_var_aux"; a null topic gives
                    // just "_var_aux".
                    servicoMqtt.Publicar(topicoMqttService+"_var_aux", ultimoPeso.ToString());
                }
                
            }
            else {
                try
                {
                    servicoMqtt.Conectar();
                    labelCampoStatus.Text = "Status: Conectado ao servidor.";
                    campoPeso.ForeColor = Color.White;
                }
                catch (Exception ex)
                {
                    Log.GravarLog(ex);
                    labelCampoStatus.Text = "Status: Erro ao conectar no servidor.";
                    campoPeso.ForeColor = Color.White;
                }
            }
        }

        private void botaoConfig_Click(object sender, EventArgs e)
        {
            TelaAutenticacao telaAutenticacao = new TelaAutenticacao();
            telaAutenticacao.ShowDialog();
            // Rebuilds the broker client after the dialog so new address and topic take effect;
            // the old client is disconnected first.
            if (servicoMqtt.EstaConectado())
            {
                servicoMqtt.Desconectar();
            }
            InicializarMqttService();
        }

        /// <summary>
        /// A missing file or missing enderecoServidor leaves the address empty. A missing
        /// topicoServidor keeps the earlier topic. Any exception is logged and the client is built
        /// with an empty address.
        /// </summary>
        private void InicializarMqttService()
        {

            try
            {
                XmlDocument xdoc = new XmlDocument();
                String enderecoServidor = "";

                if (File.Exists(xmlfile))
                {
                    xdoc.Load(xmlfile);
                    if (xdoc.GetElementsByTagName("enderecoServidor").Count > 0)
                    {
                        enderecoServidor = xdoc.GetElementsByTagName("enderecoServidor").Item(0).InnerText;
                    }

                    if (xdoc.GetElementsByTagName("topicoServidor").Count > 0)
                    {
                        topicoMqttService = xdoc.GetElementsByTagName("topicoServidor").Item(0).InnerText;

                    }

                }

                servicoMqtt = new MqttService(enderecoServidor);

            }
            catch (Exception ex)
            {
                Log.GravarLog(ex);
                servicoMqtt = new MqttService("");
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up a fixed 480×427 window and wires FormClosing to Fechar and Load to
        /// TelaPrincipal_Load.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TelaPrincipal));
            this.campoStatus = new StatusStrip();
            this.labelCampoStatus = new ToolStripStatusLabel();
            this.campoPeso = new Label();
            this.campoLogo = new PictureBox();
            this.campoSubtitulo = new Label();
            this.botaoConfig = new Button();
            this.campoKg = new Label();
            this.campoStatus.SuspendLayout();
            ((ISupportInitialize)(this.campoLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // campoStatus
            // 
            this.campoStatus.BackColor = Color.Transparent;
            this.campoStatus.ImageScalingSize = new Size(24, 24);
            this.campoStatus.Items.AddRange(new ToolStripItem[] {
            this.labelCampoStatus});
            this.campoStatus.Location = new Point(0, 405);
            this.campoStatus.Name = "campoStatus";
            this.campoStatus.RightToLeft = RightToLeft.No;
            this.campoStatus.Size = new Size(480, 22);
            this.campoStatus.TabIndex = 1;
            // 
            // labelCampoStatus
            // 
            this.labelCampoStatus.BackColor = Color.Transparent;
            this.labelCampoStatus.ForeColor = Color.White;
            this.labelCampoStatus.Name = "labelCampoStatus";
            this.labelCampoStatus.Size = new Size(0, 17);
            // 
            // campoPeso
            // 
            this.campoPeso.Anchor = AnchorStyles.None;
            this.campoPeso.Font = new Font("Arial", 72F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.campoPeso.ForeColor = Color.White;
            this.campoPeso.Location = new Point(-1, 252);
            this.campoPeso.Name = "campoPeso";
            this.campoPeso.RightToLeft = RightToLeft.No;
            this.campoPeso.Size = new Size(357, 120);
            this.campoPeso.TabIndex = 4;
            this.campoPeso.Text = "0";
            this.campoPeso.TextAlign = ContentAlignment.TopRight;
            // 
            // campoLogo
            // 
            this.campoLogo.Image = ((Image)(resources.GetObject("campoLogo.Image")));
            this.campoLogo.Location = new Point(39, 10);
            this.campoLogo.Name = "campoLogo";
            this.campoLogo.Size = new Size(389, 183);
            this.campoLogo.SizeMode = PictureBoxSizeMode.CenterImage;
            this.campoLogo.TabIndex = 0;
            this.campoLogo.TabStop = false;
            // 
            // campoSubtitulo
            // 
            this.campoSubtitulo.Anchor = AnchorStyles.None;
            this.campoSubtitulo.Font = new Font("Times New Roman", 20.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.campoSubtitulo.ForeColor = Color.White;
            this.campoSubtitulo.Location = new Point(0, 208);
            this.campoSubtitulo.Name = "campoSubtitulo";
            this.campoSubtitulo.Size = new Size(480, 58);
            this.campoSubtitulo.TabIndex = 5;
            this.campoSubtitulo.Text = "Display de Pesagem";
            this.campoSubtitulo.TextAlign = ContentAlignment.TopCenter;
            // 
            // botaoConfig
            // 
            this.botaoConfig.BackColor = Color.LightSlateGray;
            this.botaoConfig.FlatAppearance.BorderSize = 0;
            this.botaoConfig.FlatStyle = FlatStyle.Flat;
            this.botaoConfig.ForeColor = SystemColors.ButtonHighlight;
            this.botaoConfig.Location = new Point(12, 374);
            this.botaoConfig.Name = "botaoConfig";
            this.botaoConfig.Size = new Size(71, 28);
            this.botaoConfig.TabIndex = 6;
            this.botaoConfig.Text = "Configurar";
            this.botaoConfig.UseVisualStyleBackColor = false;
            this.botaoConfig.Click += new EventHandler(this.botaoConfig_Click);
            // 
            // campoKg
            // 
            this.campoKg.Anchor = AnchorStyles.None;
            this.campoKg.Font = new Font("Times New Roman", 36F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.campoKg.ForeColor = Color.White;
            this.campoKg.Location = new Point(344, 262);
            this.campoKg.Name = "campoKg";
            this.campoKg.RightToLeft = RightToLeft.No;
            this.campoKg.Size = new Size(124, 87);
            this.campoKg.TabIndex = 7;
            this.campoKg.Text = "Kg";
            this.campoKg.TextAlign = ContentAlignment.BottomLeft;
            // 
            // TelaPrincipal
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.FromArgb(68, 105, 147);
            this.ClientSize = new Size(480, 427);
            this.Controls.Add(this.campoKg);
            this.Controls.Add(this.botaoConfig);
            this.Controls.Add(this.campoSubtitulo);
            this.Controls.Add(this.campoPeso);
            this.Controls.Add(this.campoStatus);
            this.Controls.Add(this.campoLogo);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "TelaPrincipal";
            this.Text = "Sistema Albetor - Display";
            this.FormClosing += new FormClosingEventHandler(this.Fechar);
            this.Load += new EventHandler(this.TelaPrincipal_Load);
            this.campoStatus.ResumeLayout(false);
            this.campoStatus.PerformLayout();
            ((ISupportInitialize)(this.campoLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// A relative name, so it is resolved against the process's current directory.
        /// </summary>
        private static string xmlfile = "appAlbetor.xml";
    }
}
