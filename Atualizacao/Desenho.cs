/*
 * Captures the primary screen as a bitmap and can draw the mouse cursor onto it through user32 and
 * gdi32 calls. It converts images to and from byte arrays and PNG base64 data URIs, compares two
 * equal-size bitmaps pixel by pixel with a per-channel tolerance, and fits an image into a
 * width-by-height box while keeping its aspect ratio. The public capture method calls the private
 * capture, which calls the cursor helper while its Graphics is still open. Both comparison methods
 * share one colour test, and the three fitting methods all go through one private scaler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.IO;

using System.Runtime.InteropServices;

namespace Atualizacao
{



    /// <summary>
    /// Funções para manipular desenhos
    /// </summary>
    public class Desenho
    {

        /// <summary>
        /// Allocates a 24-bit RGB bitmap of width by height and copies into it, at (0, 0), the
        /// screen rectangle whose top-left corner is (x, y). The Graphics is disposed before
        /// returning, so the caller owns only the bitmap.
        /// </summary>
        private static Bitmap TelaCapturar(int x, int y, int width, int height, bool cursor = false)
        {
            var screenshot = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var gfxScreenshot = Graphics.FromImage(screenshot))
            {
                gfxScreenshot.CopyFromScreen(x, y, 0, 0, screenshot.Size, CopyPixelOperation.SourceCopy);
                // The cursor is drawn while gfxScreenshot is still open, because the helper draws
                // through that Graphics' device context.
                if (cursor) TelaCapturarMouseCursorAdic(gfxScreenshot);
            }
            return screenshot;
        }

        /// <summary>
        /// Draws the current cursor onto g at its screen position. It does so only when
        /// GetCursorInfo succeeds, the flags equal CURSOR_SHOWING and GetIconInfo succeeds;
        /// otherwise g is left untouched.
        /// </summary>
        private static void TelaCapturarMouseCursorAdic(Graphics g)
        {
                User32.CURSORINFO cursorInfo = new User32.CURSORINFO();//Create CURSORINFO
                // cbSize must hold the struct size before the call, or GetCursorInfo fails and
                // nothing is drawn.
                cursorInfo.cbSize = Marshal.SizeOf(typeof(User32.CURSORINFO));
                if (User32.GetCursorInfo(out cursorInfo))
                {
                    if (cursorInfo.flags == User32.CURSOR_SHOWING)
                    {
                        // Works on a copy of the cursor, so the handle given to GetIconInfo
                        // belongs to this method and is destroyed further down.
                        IntPtr hCursor = User32.CopyIcon(cursorInfo.hCursor);
                        User32.ICONINFO icon = new User32.ICONINFO();
                        if (User32.GetIconInfo(hCursor, out icon))
                        {
                            // The hotspot is the click point inside the icon, and subtracting it
                            // places the icon's corner: a cursor at (500, 300) with hotspot (10,
                            // 5) is drawn at (490, 295).
                            int cursorX = cursorInfo.ptScreenPos.x - icon.xHotspot;
                            int cursorY = cursorInfo.ptScreenPos.y - icon.yHotspot;
                            // GetHdc locks g for GDI drawing, and ReleaseHdc must come before g is
                            // used by GDI+ again.
                            User32.DrawIcon(g.GetHdc(), cursorX, cursorY, cursorInfo.hCursor);
                            g.ReleaseHdc();
                            if (cursorInfo.hCursor != System.IntPtr.Zero)
                                User32.DeleteObject(cursorInfo.hCursor);
                            if (hCursor != System.IntPtr.Zero)
                                User32.DestroyIcon(hCursor);
                            // GetIconInfo creates the mask and colour bitmaps, which are deleted
                            // here; hbmColor is zero for monochrome cursors, hence the check.
                            if (icon.hbmColor != System.IntPtr.Zero)
                                User32.DeleteObject(icon.hbmColor);
                            if (icon.hbmMask != System.IntPtr.Zero)
                                User32.DeleteObject(icon.hbmMask);
                        }
                    }
                }

        }

        /// <summary>
        /// Captures the whole primary screen, with the cursor by default, and hands the new bitmap
        /// back through Imagem, replacing what it referred to.
        /// </summary>
        public static bool TelaCapturar(ref Image Imagem, bool MouseCursor = true, bool CompararUltima = false)
        {
            bool a = false;
            Imagem = TelaCapturar(0, 0, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height, MouseCursor);
            return a;
        }

        /// <summary>
        /// Decodes an encoded image byte array, and null input gives null. The MemoryStream is left
        /// open, as an image loaded with Image.FromStream reads from its stream for its whole life.
        /// </summary>
        public static Image BytesParaImagem(byte[] Imagem)
        {
            Image a = null;
            if (Imagem != null)
            {
                MemoryStream ms = new MemoryStream(Imagem);
                a = Image.FromStream(ms);
            }
            return a;
        }

        /// <summary>
        /// Encodes Imagem in Formato with the codec whose FormatID matches the format's Guid, with
        /// the Quality parameter set to Qualidade (for JPEG, 0 to 100, where lower gives smaller,
        /// lossier output). A null image gives null.
        /// </summary>
        public static byte[] ImagemParaBytes(Image Imagem, System.Drawing.Imaging.ImageFormat Formato, long Qualidade = 50)
        {
            byte[] a = null;
            if (Imagem != null)
            {
                System.Drawing.Imaging.ImageCodecInfo encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders().FirstOrDefault(ite => ite.FormatID == Formato.Guid);

                // Create an Encoder object based on the GUID
                // for the Quality parameter category.
                System.Drawing.Imaging.Encoder myEncoder =
                    System.Drawing.Imaging.Encoder.Quality;

                // Create an EncoderParameters object.
                // An EncoderParameters object has an array of EncoderParameter
                // objects. In this case, there is only one
                // EncoderParameter object in the array.
                System.Drawing.Imaging.EncoderParameters myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);

                // Qualidade is a long so that this overload stores the 64-bit value type the
                // Quality parameter expects.
                System.Drawing.Imaging.EncoderParameter myEncoderParameter1 = new System.Drawing.Imaging.EncoderParameter(myEncoder, Qualidade);
                myEncoderParameters.Param[0] = myEncoderParameter1;
                MemoryStream ms = new MemoryStream();
                Imagem.Save(ms, encoder, myEncoderParameters);

                a = ms.ToArray();
            }
            return a;
        }

        /// <summary>
        /// Saves in the image's RawFormat, the format it was decoded from, so bytes read through
        /// BytesParaImagem come back in their own format.
        /// </summary>
        public static byte[] ImagemParaBytes(Image Imagem)
        {
            byte[] a = null;
            if (Imagem != null)
            {
                MemoryStream ms = new MemoryStream();
                Imagem.Save(ms, Imagem.RawFormat);
                a = ms.ToArray();
            }
            return a;
        }

        public static byte[] ImagemParaBytesPng(Image Imagem)
        {
            byte[] a = null;
            if (Imagem != null)
            {
                MemoryStream ms = new MemoryStream();
                Imagem.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                a = ms.ToArray();
            }
            return a;
        }

        /// <summary>
        /// Returns true only when both bitmaps have the same size and every sampled pixel passes
        /// coresIguais at Percentagem. PixelPulo is the step between sampled columns and rows, so 1
        /// checks every pixel and 4 checks one in sixteen; bitmaps of different sizes give false
        /// without sampling.
        /// </summary>
        public static bool ImagensIguais(Bitmap Imagem1, Bitmap Imagem2, byte Percentagem = 100, int PixelPulo = 1)
        {
            bool a = true;
            Color cImg1;
            Color cImg2;

            if (Imagem1.Width == Imagem2.Width && Imagem1.Height == Imagem2.Height)
            {
                for (int x = 0; x < Imagem1.Width; x += PixelPulo)
                {
                    for (int y = 0; y < Imagem1.Height; y += PixelPulo)
                    {
                        cImg1 = Imagem1.GetPixel(x, y);
                        cImg2 = Imagem2.GetPixel(x, y);
                        if (!coresIguais(cImg1, cImg2, Percentagem))
                        {
                            a = false;
                            // The break leaves only the inner loop over y; later columns are still
                            // read, but a stays false once set.
                            break;
                        }
                    }
                }
                return a;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the share of sampled pixels that pass coresIguais, as a percentage: 3 matching
        /// and 1 differing samples give 3 / (1 + 3) * 100 = 75. Bitmaps of different sizes give 0,
        /// and PixelPulo samples as in ImagensIguais.
        /// </summary>
        public static double ImagensIgualdade(Bitmap Imagem1, Bitmap Imagem2, byte Percentagem = 100, int PixelPulo = 1)
        {
            long qtdIguais = 0;
            long qtdDiferentes = 0;
            Color cImg1;
            Color cImg2;

            if (Imagem1.Width == Imagem2.Width && Imagem1.Height == Imagem2.Height)
            {
                for (int x = 0; x < Imagem1.Width; x += PixelPulo)
                {
                    for (int y = 0; y < Imagem1.Height; y += PixelPulo)
                    {
                        cImg1 = Imagem1.GetPixel(x, y);
                        cImg2 = Imagem2.GetPixel(x, y);
                        if (!coresIguais(cImg1, cImg2, Percentagem)) qtdDiferentes++; else qtdIguais++;
                    }
                }
                return ((double)qtdIguais / ((double)qtdDiferentes + qtdIguais) * 100d);
            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// Two colours match when each of R, G and B differs by at most (100 - Percentual) * 2,
        /// with alpha ignored. At 100 only exact equality passes; at 90 each channel may differ by
        /// up to 20, so (100, 50, 0) matches (118, 40, 20).
        /// </summary>
        private static bool coresIguais(Color Cor1, Color Cor2, byte Percentual = 100)
        {
            if (Math.Abs(Cor1.R - Cor2.R) > ((100 - Percentual) * 2)
                || Math.Abs(Cor1.G - Cor2.G) > ((100 - Percentual) * 2)
                || Math.Abs(Cor1.B - Cor2.B) > ((100 - Percentual) * 2)) return false;
            else return true;
        }

        /// <summary>
        /// Returns a bitmap of exactly LarguraMaxima by AlturaMaxima with the scaled image centred
        /// on it and the uncovered margins left transparent.
        /// </summary>
        public static Image ImagemTamanhoForcadoEnquadrar(Image Imagem, int LarguraMaxima, int AlturaMaxima)
        {
            return imagemTamanhoEnquadrar(Imagem, LarguraMaxima, AlturaMaxima, true);
        }


        /// <summary>
        /// Scales Imagem to fit the box keeping its aspect ratio, enlarging as well as shrinking,
        /// with sizes rounded up by Math.Ceiling. With a 200x100 box (ratio 2) and a 400x400 image
        /// (ratio 1), height fills and the image becomes 100x100; when forced, the output stays
        /// 200x100 with the image at x = ceil((200 - 100) / 2) = 50, otherwise the output is just
        /// 100x100.
        /// </summary>
        private static Image imagemTamanhoEnquadrar(Image Imagem, int LarguraMaxima, int AlturaMaxima, bool ProporcaoForcar = false)
        {
            Image Imagem_Output = null;
            Size maxSize = new Size(LarguraMaxima, AlturaMaxima);

            if (Imagem != null)
            {
                double ar = (double)LarguraMaxima / (double)AlturaMaxima;
                double aspectRatio = (double)Imagem.Width / (double)Imagem.Height;

                int width_A, height_A, x_A, y_A;

                if (ar > aspectRatio)
                {
                    width_A = (int)Math.Ceiling((double)AlturaMaxima * aspectRatio);
                    height_A = AlturaMaxima;
                    x_A = ProporcaoForcar ? (int)Math.Ceiling(((double)LarguraMaxima - width_A) / 2) : 0;
                    y_A = 0;
                }
                else
                {
                    // The image is at least as wide as the box relative to its height, so width
                    // fills: a 400x200 image in a 100x100 box becomes 100x50 and, when forced,
                    // sits at y = ceil((100 - 50) / 2) = 25.
                    width_A = LarguraMaxima;
                    height_A = (int)Math.Ceiling(((double)LarguraMaxima / (double)aspectRatio));
                    x_A = 0;
                    y_A = ProporcaoForcar ? (int)Math.Ceiling(((double)AlturaMaxima - height_A) / 2) : 0;
                }
                Imagem_Output = new Bitmap(ProporcaoForcar ? LarguraMaxima : width_A, ProporcaoForcar ? AlturaMaxima : height_A);
                using (var graphicsHandle = Graphics.FromImage(Imagem_Output))
                {
                    var r1 = new Rectangle(new Point(x_A, y_A), new Size(width_A, height_A));
                    var r2 = new Rectangle(new Point(0, 0), Imagem.Size);
                    graphicsHandle.DrawImage(Imagem, r1, r2, GraphicsUnit.Pixel);
                }
            }
            else
            {
                // A null image yields an empty bitmap of the box size, so callers always get an
                // image back.
                Imagem_Output = new Bitmap(maxSize.Width, maxSize.Height);
            }

            return Imagem_Output;
        }


        /// <summary>
        /// Fits without padding: the output takes the scaled size, and images smaller than the box
        /// are enlarged.
        /// </summary>
        public static Image ImagemTamanhoMaximoEnquadrar(Image Imagem, int LarguraMaxima, int AlturaMaxima)
        {
            return imagemTamanhoEnquadrar(Imagem, LarguraMaxima, AlturaMaxima);
        }

        /// <summary>
        /// Scales only when the image exceeds the box in width or height; otherwise the same
        /// instance comes back, and null stays null. When scaled, a new image is returned and the
        /// input is left as it was.
        /// </summary>
        public static Image ImagemTamanhoMaximoEnquadrarSeMaior(Image Imagem, int LarguraMaxima, int AlturaMaxima)
        {
            if (Imagem != null && (Imagem.Size.Width > LarguraMaxima || Imagem.Size.Height > AlturaMaxima)) Imagem = imagemTamanhoEnquadrar(Imagem, LarguraMaxima, AlturaMaxima);
            return Imagem;
        }

        /// <summary>
        /// Accepts base64 with or without the PNG data URI prefix that ImagemParaBase64Png adds.
        /// Text that is not valid base64 returns null instead of throwing, and a null string throws
        /// at StartsWith.
        /// </summary>
        public static byte[] Base64PngParaBytes(string Imagem64)
        {
            if (Imagem64.StartsWith("data:image/png;base64,")) Imagem64 = Imagem64.Remove(0, "data:image/png;base64,".Length);
            byte[] a = null;
            try
            {
                a = Convert.FromBase64String(Imagem64);
            }
            catch { }
            return a;
        }

        /// <summary>
        /// Encodes as PNG and adds the data URI prefix, so the result can serve as an HTML img
        /// source and be read back by Base64PngParaBytes.
        /// </summary>
        public static string ImagemParaBase64Png(Image Imagem)
        {
            MemoryStream ms = new MemoryStream();
            Imagem.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            string output = Convert.ToBase64String(ms.ToArray());
            string a = "data:image/png;base64," + output;

            return a;
        }

        /// <summary>
        /// Native declarations for the cursor helper; Sequential layout keeps the struct fields in
        /// the order and sizes the Win32 structures use.
        /// </summary>
        public static class User32
        {
            public const int CURSOR_SHOWING = 0x00000001;

            [DllImport("user32.dll")]
            public static extern bool GetCursorInfo(out CURSORINFO pci);

            [DllImport("user32.dll")]
            public static extern System.IntPtr CopyIcon(System.IntPtr hIcon);

            [DllImport("user32.dll")]
            public static extern bool DrawIcon(IntPtr hdc, int x, int y, IntPtr hIcon);

            [DllImport("user32.dll")]
            public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

            [DllImport("user32.dll")]
            public static extern bool DestroyIcon(IntPtr hIcon);

            [DllImport("gdi32.dll")]
            public static extern bool DeleteObject(IntPtr hObject);

            [StructLayout(LayoutKind.Sequential)]
            public struct CURSORINFO
            {
                public Int32 cbSize;
                public Int32 flags;
                public IntPtr hCursor;
                public POINT ptScreenPos;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct POINT
            {
                public Int32 x;
                public Int32 y;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct ICONINFO
            {
                public bool fIcon;
                public int xHotspot;
                public int yHotspot;
                public IntPtr hbmMask;
                public IntPtr hbmColor;
            }
        }
    }

}
