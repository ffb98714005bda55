/*
 * Queues mail jobs and sends them one at a time on a background worker thread, logging each step
 * to the view model that asked for the mail. SendAsync adds a setting, view model and query
 * service triple under a lock, and starts a worker only when none is running. The worker drains
 * the queue, calling SendMail for each item with a 100 ms pause between items. When it finds the
 * queue empty it clears the running flag under the same lock, so the next SendAsync starts a new
 * thread. SendMail builds the SMTP client and message from the setting and, when par is not null,
 * reports success or failure through CSharpScriptEngine.ExecuteMailStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Mail;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Services;

namespace ObdeNix.CrossSync.ViewModels
{
    public class SendMailService
    {
        /// <summary>
        /// Pending jobs in first-in, first-out order; only read or written while holding _lockCS.
        /// </summary>
        private Queue<Tuple<Models.TriggerModel.SendMailSetting, QueryViewModel, QueryServiceInfomation>> _sendMailTasks = new Queue<Tuple<Models.TriggerModel.SendMailSetting, QueryViewModel, QueryServiceInfomation>>();
        private Thread _sendMailThread;
        private object _lockCS = new object();
        /// <summary>
        /// True while a worker is draining the queue or about to start; SendAsync sets it and only
        /// the worker clears it, both under _lockCS.
        /// </summary>
        private bool _isStartSendMailThread = false;
        private static SendMailService _instance;
        public void SendAsync(Models.TriggerModel.SendMailSetting mailSetting,
            QueryViewModel queryViewModel,
            QueryServiceInfomation queryService)
        {

            // Adding the job and checking the flag in one lock means a job added as the worker
            // finds the queue empty is either taken by that worker or starts a new thread.
            lock (_lockCS)
            {
                _sendMailTasks.Enqueue(new Tuple<Models.TriggerModel.SendMailSetting, QueryViewModel, QueryServiceInfomation>(mailSetting, queryViewModel, queryService));
                if (_isStartSendMailThread)
                    return;
                else
                    _isStartSendMailThread = true;
            }
            _sendMailThread = new Thread(SendMailThread);
            // A background thread does not keep the process alive when the application exits.
            _sendMailThread.IsBackground = true;
            _sendMailThread.Start();
        }
        private void SendMailThread()
        {
            Tuple <Models.TriggerModel.SendMailSetting, QueryViewModel, QueryServiceInfomation> tuple;
            while (true)
            {
                tuple =  null;
                lock (_lockCS)
                {
                    // Clearing the flag in the same lock that saw the empty queue keeps any later
                    // job from being left in the queue with no worker to send it.
                    if (_sendMailTasks.Count == 0)
                    {
                        _isStartSendMailThread = false;
                        break;
                    }
                    else
                        tuple = _sendMailTasks.Dequeue();
                }
                // Sending happens outside the lock, so callers can keep adding jobs during a slow
                // SMTP call.
                SendMail(tuple.Item1, tuple.Item2, tuple.Item3);
                Thread.Sleep(100);
            }
        }
        private void SendMail(Models.TriggerModel.SendMailSetting mailSetting,
            QueryViewModel queryViewModel,
            QueryServiceInfomation queryService)
        {
            try
            {
                queryViewModel.AddLog(LogItem.Info("----------- Start send mail: " + mailSetting.subject));
                queryViewModel.AddLog(LogItem.Info(mailSetting.to));
                SmtpClient client = new SmtpClient();
                client.Port = (int)mailSetting.port;
                client.Host = mailSetting.smpt;
                // Any security value other than SSL leaves EnableSsl at its default of false.
                if (mailSetting.security == (int)SQLServer2MongoDb.Base.Enum.SendMailTriggerSecurityEnum.SSL)
                    client.EnableSsl = true;
                // Milliseconds, so a send may block for up to 20 seconds.
                client.Timeout = 20000;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.UseDefaultCredentials = false;
                client.Credentials =
                    new System.Net.NetworkCredential(mailSetting.user, mailSetting.pass);
                MailMessage mail = new MailMessage();
                mail.From = new MailAddress(mailSetting.from);
                List<string> mails = mailSetting.GetToMails();
                // An empty recipient list is thrown so it goes through the catch below, which logs
                // the error and reports the failure status.
                if (mails.Count == 0)
                    throw new Exception(mailSetting.to + " invalid");
                foreach (string m in mails)
                {
                    mail.To.Add(new MailAddress(m));
                }
                foreach (string m in mailSetting.GetCC())
                {
                    mail.CC.Add(new MailAddress(m));
                }
                foreach (var attach in mailSetting.attachments)
                {
                    mail.Attachments.Add(new Attachment(attach.FilePath));
                }
                mail.Subject = mailSetting.subject;
                mail.Body = mailSetting.body;
                mail.IsBodyHtml = true;
                mail.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
                client.Send(mail);
                queryViewModel.AddLog(LogItem.Success("-------- Sent mail: " + mailSetting.subject));
                if (mailSetting.par != null)
                {
                    // The first par value, a success flag and empty error text go to the status
                    // script keyed by the setting Id plus "_mailstatus"; an error from that script
                    // is only logged.
                    object[] par = new object[] { mailSetting.par[0], true, "" };
                    try
                    {
                        CSharpScriptEngine.ExecuteMailStatus(mailSetting.Id.ToString() + "_mailstatus", mailSetting.sendStatus, queryService, par);
                    }
                    catch (Exception commandEx)
                    {
                        queryViewModel.AddLog(LogItem.Error(commandEx));
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner exception message is used when there is one; the same text is logged
                // and sent as the error in the status call.
                var errorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                queryViewModel.AddLog(LogItem.Error("-------- Send Mail " + mailSetting.subject + " Error: " + errorMessage));
                if (mailSetting.par != null)
                {
                    // Same status call as on success but with false and the error text, so the
                    // script is told the outcome either way.
                    object[] par = new object[] { mailSetting.par[0], false, errorMessage };
                    try
                    {
                        CSharpScriptEngine.ExecuteMailStatus(mailSetting.Id.ToString() + "_mailstatus", mailSetting.sendStatus, queryService, par);
                    }
                    catch (Exception commandEx)
                    {
                        queryViewModel.AddLog(LogItem.Error(commandEx));
                    }
                }
            }
        }

        public static SendMailService Instance
        {
            get
            {
                // Created on first read; later reads return the same object.
                if (_instance == null)
                    _instance = new SendMailService();
                return _instance;
            }
        }
    }
}
