namespace Atualizacao
{
    partial class frmProgresso
    {
        public System.Windows.Forms.ProgressBar Progresso;
        public System.Windows.Forms.Label Mensagem;

        private void InitializeComponent()
        {
            this.Progresso = new System.Windows.Forms.ProgressBar();
            this.Mensagem = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // Progresso
            // 
            this.Progresso.Location = new System.Drawing.Point(12, 12);
            this.Progresso.Name = "Progresso";
            this.Progresso.Size = new System.Drawing.Size(460, 23);
            // 
            // Mensagem
            // 
            this.Mensagem.Location = new System.Drawing.Point(12, 44);
            this.Mensagem.Name = "Mensagem";
            this.Mensagem.Size = new System.Drawing.Size(460, 36);
            // 
            // frmProgresso
            // 
            this.ClientSize = new System.Drawing.Size(484, 91);
            this.Controls.Add(this.Progresso);
            this.Controls.Add(this.Mensagem);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "frmProgresso";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Baixando atualização";
            this.ResumeLayout(false);
        }
    }
}
