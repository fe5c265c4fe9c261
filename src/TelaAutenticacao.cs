/*
 * Modal password dialog that guards the configuration screen: OK hashes the typed text with SHA-1
 * and compares it with a stored digest, opening TelaConfiguracao on a match, while Cancel or
 * Escape closes the dialog.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Display {
    public class TelaAutenticacao: Form {
        private System.ComponentModel.IContainer components = null;

        private GroupBox caixaSenha;
        private Button botaoCancelar;
        private Button botaoOK;
        private TextBox campoSenha;
        private Label labelSenha;

        public TelaAutenticacao() {
            InitializeComponent();
        }

        private void botaoCancelar_Click(
            object sender,
            EventArgs e
        ) {
            Dispose();
        }

        private void botaoOK_Click(
            object sender,
            EventArgs e
        ) {
            if(validaLogin()) {
                TelaConfiguracao telaConfiguracao = new TelaConfiguracao();

                telaConfiguracao.ShowDialog();
                telaConfiguracao.Dispose();
                // The configuration window is shown modally and disposed before this dialog
                // disposes itself.
                Dispose();
            } else {
                // A wrong password keeps the dialog open for another attempt.
                MessageBox.Show("Senha inválida.");
            }
        }

        private bool validaLogin() {
            SHA1CryptoServiceProvider SHA = new SHA1CryptoServiceProvider();
            // Uppercase hex of the digest with the dashes removed, matching the stored value's
            // format; the comparison is case-sensitive.
            string hash = BitConverter.ToString(SHA.ComputeHash(Encoding.UTF8.GetBytes(campoSenha.Text))).Replace("-", "");

            if(hash == "6F94BBBC7322F3CB7EC87FC53C0618FE4BF37B8B") {
                return true;
            }

            return false;
        }

        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            caixaSenha = new GroupBox();
            botaoCancelar = new Button();
            botaoOK = new Button();
            campoSenha = new TextBox();
            labelSenha = new Label();
            caixaSenha.SuspendLayout();
            SuspendLayout();
            // 
            // caixaSenha
            // 
            caixaSenha.Controls.Add(botaoCancelar);
            caixaSenha.Controls.Add(botaoOK);
            caixaSenha.Controls.Add(campoSenha);
            caixaSenha.Controls.Add(labelSenha);
            caixaSenha.Location = new Point(13, 13);
            caixaSenha.Name = "caixaSenha";
            caixaSenha.Size = new Size(367, 143);
            caixaSenha.TabIndex = 0;
            caixaSenha.TabStop = false;
            caixaSenha.Text = "Autenticação Necessária";
            // 
            // botaoCancelar
            // 
            botaoCancelar.Location = new Point(74, 95);
            botaoCancelar.Name = "botaoCancelar";
            botaoCancelar.Size = new Size(113, 42);
            botaoCancelar.TabIndex = 3;
            botaoCancelar.Text = "Cancelar";
            botaoCancelar.UseVisualStyleBackColor = true;
            botaoCancelar.Click += botaoCancelar_Click;
            // 
            // botaoOK
            // 
            botaoOK.Location = new Point(193, 95);
            botaoOK.Name = "botaoOK";
            botaoOK.Size = new Size(113, 42);
            botaoOK.TabIndex = 2;
            botaoOK.Text = "OK";
            botaoOK.UseVisualStyleBackColor = true;
            botaoOK.Click += botaoOK_Click;
            // 
            // campoSenha
            // 
            campoSenha.Location = new Point(145, 40);
            campoSenha.Name = "campoSenha";
            campoSenha.Size = new Size(216, 26);
            campoSenha.TabIndex = 1;
            campoSenha.UseSystemPasswordChar = true;
            // 
            // labelSenha
            // 
            labelSenha.AutoSize = true;
            labelSenha.Location = new Point(6, 40);
            labelSenha.Name = "labelSenha";
            labelSenha.Size = new Size(132, 20);
            labelSenha.TabIndex = 0;
            labelSenha.Text = "Informe a Senha:";
            // 
            // TelaAutenticacao
            // 
            AcceptButton = botaoOK;
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = botaoCancelar;
            ClientSize = new Size(392, 168);
            Controls.Add(caixaSenha);
            Name = "TelaAutenticacao";
            Text = "Autenticação";
            caixaSenha.ResumeLayout(false);
            caixaSenha.PerformLayout();
            ResumeLayout(false);
        }
    }
}
