using System;
using System.Net.Mail;

namespace CloudantService.Infrastructure.Util
{
    /// <summary>
    /// Sends the alert e-mails through the SMTP server on this machine.
    /// </summary>
    public static class EmailUtil
    {
        public static void Send(string to, string subject, string body)
        {
            try
            {
                using (SmtpClient smtpClient = new SmtpClient("localhost", 25))
                {
                    smtpClient.Send(new MailMessage("alerts@localhost", to, subject, body));
                }
            }
            catch (Exception e)
            {
                // A failed send is only logged, so the reading's processing goes on.
                LogUtil.WriteLine("Erro ao enviar e-mail para " + to + " (" + e.Message + ")");
            }
        }
    }
}
