/*
 * Sends one HTML mail over SMTP with SSL to a list of recipients, with optional file attachments.
 * It builds the client and collects the non-empty recipient addresses, returning silently if none
 * remain. It then builds the message and sends it synchronously. SMTP and address errors reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace ObdeNix.Common.Helpers
{
    public static class SendMailHelper
    {
        public static void SendMail(string mailServerAddress, int mailServerPort, 
            string mailUsername,
            string mailPassword,
            string fromEmailAddress, 
            string senderName, 
            string[] toMails, 
            string subject, 
            string content, 
            Dictionary<string, string> attachmentFilePaths = null)
        {
            // SSL is always on, the send timeout is 30 seconds, and the given credentials replace
            // the default ones.
            SmtpClient smtpClient = new SmtpClient
            {
                Port = mailServerPort,
                Host = mailServerAddress,
                EnableSsl = true,
                Timeout = 30000,
                UseDefaultCredentials = false,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Credentials = new NetworkCredential(mailUsername, mailPassword)
            };

        MailAddressCollection mailAddressList = new MailAddressCollection();
            foreach (string toMail in toMails)
            {
                // Only exactly empty entries are skipped. A whitespace-only entry throws once
                // trimmed to empty, and a null entry throws at Trim.
                if (toMail == "")
                {
                    continue;
                }
                mailAddressList.Add(new MailAddress(toMail.Trim()));
            }
            if(mailAddressList.Count == 0)
            {
                return;
            }

            // The display name falls back to the address itself when senderName is empty.
            MailAddress senderAddress = new MailAddress(fromEmailAddress, string.IsNullOrEmpty(senderName) ? fromEmailAddress : senderName);

            using (MailMessage mail = new MailMessage()
            {
                From = senderAddress,
                BodyEncoding = Encoding.UTF8,
                DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure,
                Subject = subject,
                Body = string.IsNullOrEmpty(content) ? string.Empty : content,
                IsBodyHtml = true
            })
            {
                if (attachmentFilePaths != null && attachmentFilePaths.Count > 0)
                {
                    // Key is the local file path and Value is the file name the recipient sees;
                    // every attachment is sent as application/octet-stream.
                    foreach (KeyValuePair<string, string> file in attachmentFilePaths)
                    {
                        System.Net.Mime.ContentType ctype = new System.Net.Mime.ContentType();
                        ctype.MediaType = "application/octet-stream";
                        ctype.Name = file.Value;

                        mail.Attachments.Add(new System.Net.Mail.Attachment(file.Key, ctype));
                    }
                }

                // adding recipients
                mail.To.Add(mailAddressList.ToString());


                // sending the message
                smtpClient.Send(mail);
            }

            // No exceptions, if you have reached this point 
            // the message has been sent without issues
        }
    }
}
