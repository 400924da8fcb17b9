/*
 * Builds and sends e-mail over SMTP with System.Net.Mail. ContatoEMailEnviar fixes server, port,
 * SSL and sender, takes the password from the application settings and passes everything to
 * EMailEnviar, which assembles the message, sends it and disposes both message and client. The
 * other two methods return the fixed contact address and a default HTML footer that callers can
 * append to a body.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net;
using System.Configuration;


namespace Atualizacao
{
    /// <summary>
    /// Funções para manipular mensagens por e-mail
    /// </summary>
    public class EMail
    {


        /// <summary>
        /// Returns the fixed contact address that ContatoEMailEnviar uses as both sender and SMTP
        /// login.
        /// </summary>
        public static string ContatoEMailPadraoObter()
        {
            string a = "contato@garvetra.example";
            return a;
        }

        /// <summary>
        /// Returns an HTML footer with a rule, an italic notice that the message was sent
        /// automatically by SoftwareNome and should not be answered directly, and a linked logo and
        /// site link. It suits bodies sent with HTMLFormato set to true.
        /// </summary>
        public static string EMailRodapeAssinaturaHTMLPadraoObter(string SoftwareNome = "Garvetra iControle")
        {
            string a = "<hr />" + Environment.NewLine +
            "<br />" + Environment.NewLine +
            "<i>Este e-mail foi enviado de forma automática pelo software " + SoftwareNome + " e não deve ser respondido diretamente. Para maiores informações utilize os canais de atendimento.</i><br /><br />" + Environment.NewLine +
            "<div style='width: 100px; text-align: center;'>" + Environment.NewLine +
            "<a href='https://www.garvetra.example'><img style='border-style: none;' src='https://www.garvetra.example/images/logo-default-191x52.png' /></a><br />" + Environment.NewLine +
            "<a style='font-size: 11px;' href='https://www.garvetra.example'>www.garvetra.example</a>" + Environment.NewLine +
            "</div>";
            return a;
        }


        public static void ContatoEMailEnviar(string Titulo, string Corpo, string[] Destinatarios, string[] Copias = null, string[] CopiasOcultas = null, string[] Anexos = null)
        {
            // Sends from the default contact address, which also serves as the SMTP login user, with
            // the password of the program's settings (appSettings "ContatoEMailSenha").
            // Uses port 587 with SSL (STARTTLS), with an HTML body.
            EMailEnviar("mail.garvetra.example", 587, true, ContatoEMailPadraoObter(), ConfigurationManager.AppSettings["ContatoEMailSenha"], Titulo, Corpo, true, Destinatarios, Copias, CopiasOcultas, Anexos);
        }


        /// <summary>
        /// Remetente and Senha become the SMTP credentials, so the sender address is also the login
        /// user.
        /// </summary>
        public static void EMailEnviar(string SMTPServidor, int? SMTPPorta, bool SMTPSSL, string Remetente, string Senha, string Titulo, string Corpo, bool HTMLFormato, string[] Destinatarios,
            string[] Copias, string[] CopiasOcultas, string[] Anexos)
        {
            MailMessage a = new MailMessage();
            a.Subject = Titulo;
            a.Body = Corpo;
            a.IsBodyHtml = HTMLFormato;
            a.From = new MailAddress(Remetente);
            // Only the case where all three lists are null is rejected; empty arrays pass this
            // check.
            if (Destinatarios == null && Copias == null && CopiasOcultas == null) throw new Exception("Pelo menos um destinatário ou uma cópia ou uma cópia oculta devem ser especicidados!");
            if (Destinatarios != null)
            {
                // Each entry is parsed by MailAddressCollection.Add, which throws on text that is
                // not a valid address.
                foreach (string destinatario in Destinatarios) a.To.Add(destinatario);
            }
            if (Copias != null)
            {
                foreach (string copia in Copias) a.CC.Add(copia);
            }
            if (CopiasOcultas != null)
            {
                foreach (string copiaOculta in CopiasOcultas) a.Bcc.Add(copiaOculta);
            }
            if (Anexos != null)
            {
                // Each entry is a file path, which the Attachment constructor opens.
                foreach (string anexo in Anexos) a.Attachments.Add(new Attachment(anexo));
            }
            SmtpClient c = new SmtpClient(SMTPServidor);
            c.Credentials = new NetworkCredential(Remetente, Senha);
            // A null port falls back to 25, the plain SMTP port.
            c.Port = (SMTPPorta == null ? 25 : SMTPPorta.GetValueOrDefault());
            c.EnableSsl = SMTPSSL;
            // The finally block runs whether Send succeeds or throws, and any exception from Send
            // still reaches the caller.
            try
            {
                c.Send(a);
            }
            finally
            {
                // releases the attached files and the connection
                a.Dispose();
                c.Dispose();
            }
        }

    }

}
