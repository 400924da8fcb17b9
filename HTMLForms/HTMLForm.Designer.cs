namespace HTMLForms
{
    partial class HTMLForm
    {
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // HTMLForm
            // 
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Name = "HTMLForm";
            this.Load += new System.EventHandler(this.HTMLForm_Load_1);
            this.ResumeLayout(false);
        }
    }
}
