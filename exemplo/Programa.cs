using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Atualizacao;
using HTMLForms;

namespace Exemplo
{
    /// <summary>
    /// Exemplo de programa que usa as bibliotecas: instala-se ou atualiza-se e mostra uma página HTML.
    /// </summary>
    static class Programa
    {
        [STAThread]
        static void Main()
        {
            // No Mono, a cópia iniciada pelo Instalar (caminho com barras invertidas) não acha as suas
            // bibliotecas sozinha: elas estão na pasta do programa
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string arquivo = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath.Replace('\\', '/')), new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(arquivo) ? Assembly.LoadFrom(arquivo) : null;
            };
            Iniciar();
        }

        static void Iniciar()
        {
            Application.EnableVisualStyles();
            // libwin32.so: no Mono, as chamadas ao Windows vão para o substituto (stubs/win32)
            string[] dependencias = { "HTMLForms.dll", "Newtonsoft.Json.dll", "Atualizacao.dll.config", "libwin32.so", @"recursos\*" };
            var atalhos = new List<Instalacao.Atalho> { new Instalacao.Atalho { Nome = "Exemplo", MenuIniciarPastaNome = "Exemplo" } };
            if (Instalacao.Instalar("Exemplo", dependencias, "exemplo.zip", atalhos, null, true))
                return;
            Application.Run(new FormPrincipal());
        }
    }

    public class FormPrincipal : HTMLForm
    {
        public FormPrincipal()
        {
            Text = "Exemplo - página";
            HTMLArquivo = "pagina.html";
        }

        /// <summary>
        /// Comando chamado pela página: window.external.ComandoExecutar('Saudar', nome)
        /// </summary>
        public string Saudar(ComandoExecutouArgs Args)
        {
            return "Olá, " + Args.Valor + "!";
        }
    }
}
