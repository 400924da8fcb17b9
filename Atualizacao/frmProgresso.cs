using System.Windows.Forms;

namespace Atualizacao
{
    /// <summary>
    /// Progresso do download da atualização
    /// </summary>
    public partial class frmProgresso : Form
    {
        public frmProgresso()
        {
            InitializeComponent();
        }
    }
}
