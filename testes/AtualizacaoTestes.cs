using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Atualizacao;
using Xunit;

namespace Testes
{
    public class AtualizacaoTestes
    {
        [Fact]
        public void LicencaDoCodigoDoUsuarioIgualALicencaLocal()
        {
            string codigo = Licenca.LicencaCodigoUsuarioObter();
            string baseCodigo = Util.VolumeSerialNumberObter() + Util.EnderecoMac1Obter();
            // The base code must be exactly 8 uppercase hex digits followed by 12 more, the volume
            // serial then the MAC address, with no separators.
            Assert.Matches("^[0-9A-F]{8}[0-9A-F]{12}$", baseCodigo);
            // Decoding the user code must give the local license, and the same holds with "Outro"
            // as the second argument. Changing that argument must also change the license.
            Assert.Equal(Licenca.LicencaLocalObter(), Licenca.LicencaPeloCodigoUsuarioObter(codigo));
            Assert.Equal(Licenca.LicencaPeloCodigoBaseObter(baseCodigo, "Outro"), Licenca.LicencaPeloCodigoUsuarioObter(codigo, "Outro"));
            Assert.NotEqual(Licenca.LicencaLocalObter(), Licenca.LicencaLocalObter("Outro"));
        }

        [Fact]
        public void TelaCapturadaComCursor()
        {
            // The test expects drawing the cursor to change the capture somewhere, but to leave
            // the 50×50 square at (60,60) identical. Both captures assume the screen stays still
            // between them.
            Cursor.Position = new Point(40, 30);
            Image semCursor = null, comCursor = null;
            Desenho.TelaCapturar(ref semCursor, false);
            Desenho.TelaCapturar(ref comCursor);
            Assert.Equal(Screen.PrimaryScreen.Bounds.Size, comCursor.Size);
            Assert.False(Desenho.ImagensIguais((Bitmap)semCursor, (Bitmap)comCursor));
            Assert.True(Desenho.ImagensIguais((Bitmap)((Bitmap)semCursor).Clone(new Rectangle(60, 60, 50, 50), semCursor.PixelFormat),
                (Bitmap)((Bitmap)comCursor).Clone(new Rectangle(60, 60, 50, 50), comCursor.PixelFormat)));
        }

        [Fact]
        public void EMailEntregueAoServidorSMTP()
        {
            string caixa = Environment.GetEnvironmentVariable("TESTE_CAIXA_POSTAL");
            string anexo = Path.GetTempFileName();
            File.WriteAllText(anexo, "conteudo do anexo");
            string titulo = "Teste " + Guid.NewGuid();
            EMail.EMailEnviar("127.0.0.1", null, false, "remetente@teste.example", "senha", titulo, "<b>Olá</b>" + EMail.EMailRodapeAssinaturaHTMLPadraoObter("Teste"), true,
                new[] { "para@teste.example" }, new[] { "copia@teste.example" }, new[] { "oculta@teste.example" }, new[] { anexo });
            EMail.ContatoEMailEnviar(titulo + " contato", "Corpo", new[] { "para@teste.example" });
            string[] mensagens = Directory.GetFiles(Path.Combine(caixa, "new")).Select(File.ReadAllText).ToArray();
            // A header line may end in CR or LF, so both are matched. The Guid in the title makes
            // Single find exactly this run's message.
            string mensagem = mensagens.Single(m => m.Contains("Subject: " + titulo + "\r") || m.Contains("Subject: " + titulo + "\n"));
            Assert.Contains("Cc: copia@teste.example", mensagem);
            // The blind copy must reach the server as an envelope recipient, shown in X-RcptTo,
            // with no Bcc header left in the message.
            Assert.Matches("X-RcptTo: .*oculta@teste.example", mensagem);
            Assert.DoesNotContain("Bcc:", mensagem);
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(anexo)), mensagem);
            Assert.Contains(mensagens, m => m.Contains("From: " + EMail.ContatoEMailPadraoObter()) && m.Contains(titulo + " contato"));
            // Sending with no recipient lists must throw an exception whose message mentions
            // "destinatário".
            var erro = Assert.Throws<Exception>(() => EMail.EMailEnviar("127.0.0.1", null, false, "remetente@teste.example", "senha", "t", "c", false, null, null, null, null));
            Assert.Contains("destinatário", erro.Message);
        }

        /// <summary>
        /// Fills the picture with Fundo and paints its top-left quarter blue. For 20×10 that is x
        /// 0–9, y 0–4, and for a height of 1 the quarter has height 0, so nothing blue is drawn.
        /// </summary>
        private static Bitmap Desenhar(int Largura, int Altura, Color Fundo)
        {
            var imagem = new Bitmap(Largura, Altura);
            using (var g = Graphics.FromImage(imagem))
            {
                g.Clear(Fundo);
                g.FillRectangle(Brushes.Blue, 0, 0, Largura / 2, Altura / 2);
            }
            return imagem;
        }

        [Fact]
        public void ImagemConvertida()
        {
            Bitmap imagem = Desenhar(20, 10, Color.Red);
            Image png = Desenho.BytesParaImagem(Desenho.ImagemParaBytesPng(imagem));
            Assert.Equal(ImageFormat.Png, png.RawFormat);
            Assert.True(Desenho.ImagensIguais(imagem, (Bitmap)png));
            Assert.True(Desenho.ImagensIguais(imagem, (Bitmap)Desenho.BytesParaImagem(Desenho.ImagemParaBytes(png))));
            Image jpeg = Desenho.BytesParaImagem(Desenho.ImagemParaBytes(imagem, ImageFormat.Jpeg, 90));
            Assert.Equal(ImageFormat.Jpeg, jpeg.RawFormat);
            // JPEG is lossy, so this comparison passes extra tolerance arguments, while the PNG
            // round trips above must match with the defaults.
            Assert.True(Desenho.ImagensIguais(imagem, (Bitmap)jpeg, 80, 3));
            string base64 = Desenho.ImagemParaBase64Png(imagem);
            Assert.StartsWith("data:image/png;base64,", base64);
            Assert.True(Desenho.ImagensIguais(imagem, (Bitmap)Desenho.BytesParaImagem(Desenho.Base64PngParaBytes(base64))));
            Assert.Null(Desenho.Base64PngParaBytes("não é base64"));
            Assert.Null(Desenho.BytesParaImagem(null));
        }

        [Fact]
        public void ImagensComparadas()
        {
            Bitmap imagem1 = Desenhar(4, 1, Color.Red);
            Bitmap imagem2 = Desenhar(4, 1, Color.Red);
            // Both images are plain red, because Altura / 2 is 0. Only pixel (3,0) differs, so 3
            // of 4 pixels match and the equality is 75; with 95 as threshold that pixel counts as
            // equal and the result is 100.
            imagem2.SetPixel(3, 0, Color.FromArgb(245, 10, 10));
            Assert.False(Desenho.ImagensIguais(imagem1, imagem2));
            Assert.True(Desenho.ImagensIguais(imagem1, imagem2, 95));
            Assert.False(Desenho.ImagensIguais(imagem1, imagem2, 96));
            Assert.True(Desenho.ImagensIguais(imagem1, imagem2, 100, 2));
            Assert.Equal(75d, Desenho.ImagensIgualdade(imagem1, imagem2));
            Assert.Equal(100d, Desenho.ImagensIgualdade(imagem1, imagem2, 95));
            Assert.False(Desenho.ImagensIguais(imagem1, Desenhar(4, 2, Color.Red)));
            Assert.Equal(0d, Desenho.ImagensIgualdade(imagem1, Desenhar(4, 2, Color.Red)));
        }

        [Fact]
        public void ImagemEnquadrada()
        {
            Bitmap imagem = Desenhar(800, 600, Color.Red);
            Assert.Equal(new Size(400, 300), Desenho.ImagemTamanhoMaximoEnquadrar(imagem, 400, 400).Size);
            Assert.Equal(new Size(400, 300), Desenho.ImagemTamanhoMaximoEnquadrar(Desenhar(80, 60, Color.Red), 400, 400).Size);
            var forcada = (Bitmap)Desenho.ImagemTamanhoForcadoEnquadrar(imagem, 400, 400);
            Assert.Equal(new Size(400, 400), forcada.Size);
            // 800×600 fitted into 400×400 becomes 400×300 with 50-pixel transparent bands above
            // and below. So (200,25) is transparent, (100,100) falls in the blue quarter (x 0–199,
            // y 50–199) and (300,300) is red.
            Assert.Equal(0, forcada.GetPixel(200, 25).A);
            Assert.Equal(Color.Blue.ToArgb(), forcada.GetPixel(100, 100).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), forcada.GetPixel(300, 300).ToArgb());
            Assert.Equal(new Size(300, 400), Desenho.ImagemTamanhoForcadoEnquadrar(Desenhar(30, 40, Color.Red), 300, 400).Size);
            Image pequena = Desenhar(100, 50, Color.Red);
            // An image already within the box is returned as the same object.
            Assert.Same(pequena, Desenho.ImagemTamanhoMaximoEnquadrarSeMaior(pequena, 400, 400));
            Assert.Equal(new Size(400, 300), Desenho.ImagemTamanhoMaximoEnquadrarSeMaior(imagem, 400, 400).Size);
        }

        [Fact]
        public void NaoRodaComoServico()
        {
            Assert.NotNull(ParentProcessUtilities.GetParentProcess());
            Assert.False(ParentProcess.runningAsService());
        }
    }
}
