/*
 * Sends one e-mail through the site's SMTP account and, if allowed, retries through the developer
 * account from configuration. The constructor only captures the message data. AsynSendMail catches
 * every exception and writes it to the error log, so no failure escapes the calling thread.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Mail;
using ims.Model;

namespace ims.Common
{
    /// <summary>
    /// 邮件发送任务，由后台线程执行AsynSendMail
    /// </summary>
    public class MailTask
    {
        /// <summary>
        /// 站点发信失败时备用的开发者账户，取自appSettings的DeveloperSmtp
        /// </summary>
        public static readonly SmtpInfo DeveloperSmtp = new SmtpInfo(ConfigurationManager.AppSettings["DeveloperSmtp"]);

        /// <summary>
        /// toAddrs may hold several addresses separated by ';' or ','; attachments are file paths
        /// and may be null.
        /// </summary>
        private string toAddrs, content, subject, sender;
        private string[] attachments;
        private bool isHtml, tryDeveloperSmtpOnError;

        public MailTask(string toAddrs, string content, string subject, string sender, string[] attachments, bool isHtml, bool tryDeveloperSmtpOnError)
        {
            this.toAddrs = toAddrs;
            this.content = content;
            this.subject = subject;
            this.sender = sender;
            this.attachments = attachments;
            this.isHtml = isHtml;
            this.tryDeveloperSmtpOnError = tryDeveloperSmtpOnError;
        }

        public void AsynSendMail()
        {
            try
            {
                Send(DAL.Comm.Vars.SmtpInfo);
            }
            catch (Exception ex)
            {
                try
                {
                    // Without the fallback, the bare throw rethrows the original exception, which
                    // the inner catch receives as ex2; since ex2 == ex, the log holds only the
                    // first message.
                    if (!tryDeveloperSmtpOnError)
                        throw;
                    Send(DeveloperSmtp);
                }
                catch (Exception ex2)
                {
                    // When the fallback also fails, both messages are logged, the site account's
                    // first and the developer account's after " <<< ".
                    funcs.ErrorLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + sender + " 邮件发送失败：" + ex.Message + (ex2 == ex ? "" : " <<< " + ex2.Message));
                }
            }
        }

        private void Send(SmtpInfo smtp)
        {
            using (MailMessage msg = new MailMessage())
            {
                // The sender text is only the display name; the address is always the SMTP
                // account's own.
                msg.From = new MailAddress(smtp.Email, sender);
                // Empty pieces from doubled or trailing separators are dropped, so "a@x; b@y;"
                // yields two trimmed recipients.
                foreach (string addr in toAddrs.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    msg.To.Add(addr.Trim());
                msg.Subject = subject;
                msg.Body = content;
                msg.IsBodyHtml = isHtml;
                if (attachments != null)
                    foreach (string file in attachments)
                        msg.Attachments.Add(new Attachment(file));

                using (SmtpClient client = new SmtpClient(smtp.Host, smtp.Port))
                {
                    // Credentials are set only when a user name is configured; otherwise the
                    // client sends without them.
                    if (!string.IsNullOrEmpty(smtp.UserName))
                        client.Credentials = new NetworkCredential(smtp.UserName, smtp.Password);
                    client.Send(msg);
                }
            }
        }
    }
}
