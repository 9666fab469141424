/*
 * Sends report files by SMTP from a fixed sender through one shared client. The client's host
 * comes from the SMTP_HOST environment variable, or a built-in host when that is unset, on port
 * 25.
 */
using System;
using System.Net.Mail;


namespace Mailing
{
    public static class Mailing
    {
        private static readonly MailAddress From = new MailAddress("no-reply@plant.example", "ASCKU_32_ROBOT");
        private static SmtpClient Smtp = new SmtpClient(Environment.GetEnvironmentVariable("SMTP_HOST") ?? "mail.plant.example", 25);

        private static string Subject = "Контроль работы SZO";
        private static string Body = "Ежедневная рассылка контроля работы водокольцевых насосов SZO на ВДП в цехе №32";

        /// <summary>
        /// Attaching a missing file throws before anything is sent. Disposing the message at the
        /// end also releases the attachment's file.
        /// </summary>
        public static void SendMail(MailAddress to, string file)
        {
            using MailMessage mes = new MailMessage(From, to)
            {
                Subject = Subject,
                Body = Body
            };
            mes.Attachments.Add(new Attachment(file));

            Smtp.Send(mes);
        }

        public static void SendMailNTC1(MailAddress to, string file)
        {
            using MailMessage mes = new MailMessage(From, to)
            {
                Subject = "Список плавок с низской скоростью штока",
                Body = "Еженедельная рассылка списка плавок с низкой скоростью штока."
            };
            // A missing file, which GenNTC1 leaves when nothing matched, is reported in the body
            // instead, and the mail is still sent from finally.
            try
            {
                mes.Attachments.Add(new Attachment(file));
            }
            catch
            {
                mes.Body += "\n В заданный период времени не было найдено подходящих плавок.";
                Console.WriteLine("Отсутствует файл для отправки.");
            }
            finally
            {
                Smtp.Send(mes);
            }
        }
    }
}
