using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ims.Common;
using ims.web;
using Xunit;

namespace ims.Tests
{
    /// <summary>
    /// An SMTP listener on 127.0.0.1 that keeps what it is sent.
    /// </summary>
    class SmtpListener : IDisposable
    {
        readonly TcpListener listener;
        public readonly List<string> Messages = new List<string>();

        /// <summary>
        /// The listener starts before the constructor returns, so a send made right after
        /// construction finds the port open. The thread is a background thread, so the test process
        /// can exit even if no client ever connects.
        /// </summary>
        public SmtpListener(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves exactly one client. Command lines and DATA body lines up to QUIT are appended to
        /// one text, so a test sees envelope and message together. Every command gets 250, DATA
        /// only after its body ends with a lone dot. Stopping the listener makes AcceptTcpClient
        /// throw SocketException, which ends the thread quietly.
        /// </summary>
        void Serve()
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    StringBuilder message = new StringBuilder();
                    writer.WriteLine("220 test");
                    for (string line; (line = reader.ReadLine()) != null && !line.StartsWith("QUIT"); )
                    {
                        message.AppendLine(line);
                        if (line == "DATA")
                        {
                            writer.WriteLine("354 go on");
                            while ((line = reader.ReadLine()) != ".")
                                message.AppendLine(line);
                        }
                        writer.WriteLine("250 ok");
                    }
                    lock (Messages)
                        Messages.Add(message.ToString());
                    writer.WriteLine("221 bye");
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about ten seconds. Returns the first recorded
        /// conversation, or null if none arrived.
        /// </summary>
        public string Received()
        {
            for (int i = 0; i < 100 && Messages.Count == 0; i++)
                Thread.Sleep(100);
            lock (Messages)
                return Messages.Count == 0 ? null : Messages[0];
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    public class MailTests
    {
        const int SitePort = 2601, DeveloperPort = 2602; // App.config's SmtpInfo and DeveloperSmtp

        static string Encoded(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

        [Fact]
        public void AsynSendMailDeliversOneMessageToEveryAddress()
        {
            Web.Context();
            using (SmtpListener smtp = new SmtpListener(SitePort))
            {
                // Two addresses separated by a semicolon must arrive as two RCPT lines in a single
                // conversation.
                comm.AsynSendMail("a@example.com;b@example.com", "<b>正文</b>", "Hello", "Sender", false);
                string message = smtp.Received();
                Assert.Contains("MAIL FROM:<site@localhost>", message);
                Assert.Contains("RCPT TO:<a@example.com>", message);
                Assert.Contains("RCPT TO:<b@example.com>", message);
                Assert.Contains("Subject: Hello", message);
                Assert.Contains("From: \"Sender\" <site@localhost>", message);
                Assert.Contains("text/html", message);
                // Line breaks are removed because a Base64 body may be wrapped over several lines.
                Assert.Contains(Encoded("<b>正文</b>"), message.Replace("\r\n", ""));
            }
        }

        [Fact]
        public void AFailedSendGoesToTheDeveloperAccountOrTheLog()
        {
            System.Web.HttpContext.Current = null; // as in comm's background thread
            using (SmtpListener developer = new SmtpListener(DeveloperPort))
            {
                // Nothing listens on SitePort here, so the send fails. With the last flag true,
                // the message goes out again through the developer server. With it false, the
                // failure is written to ErrorLog.txt in the base directory.
                new MailTask("a@example.com", "x", "Fallback", "Sender", null, true, true).AsynSendMail();
                Assert.Contains("MAIL FROM:<developer@localhost>", developer.Received());
            }
            new MailTask("a@example.com", "x", "Lost", "Lost sender", null, true, false).AsynSendMail();
            Assert.Contains("Lost sender 邮件发送失败：", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt")));
        }

        [Fact]
        public void ErrorNotifyMailsTheSiteOnlyWhenAsked()
        {
            Web.Context();
            using (SmtpListener smtp = new SmtpListener(SitePort))
            {
                // The first notice, made with notification off, must send nothing; Assert.Single
                // below confirms that only the second one arrived.
                comm.Vars.EmailNotifyOnError = false;
                comm.ErrorNotify("没有通知");
                comm.Vars.EmailNotifyOnError = true;
                comm.ErrorNotify("出错了");
                string message = smtp.Received();
                Assert.Contains("RCPT TO:<site@localhost>", message);
                // The subject is expected in Q encoding, each UTF-8 byte written as an equals sign
                // and two hex digits, so byte 0xE6 becomes =E6.
                Assert.Contains("Subject: =?utf-8?Q?" + string.Concat(Encoding.UTF8.GetBytes("测试单位信息系统错误通知").Select(b => "=" + b.ToString("X2"))) + "?=", message);
                Assert.Contains(Encoded("出错了"), message);
                Assert.Single(smtp.Messages);
            }
        }
    }
}
