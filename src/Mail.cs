/*
 * Sends one email over SMTP through System.Net.Mail and reports the result through the ref
 * parameters instead of throwing. enviarCorreo first logs sender, recipients, subject and body
 * after passing each through Crypto.cryptoMethod. It then rejects an empty sender or recipient,
 * builds a MailMessage from semicolon-separated lists, priority text and attachments, and sets up
 * an SmtpClient with optional port, SSL and credentials before sending. A thread-static flag read
 * by a process-wide certificate validation callback lets a caller skip certificate checks for SSL
 * sends. Codes are 0 on success, 444 or 445 for an empty sender or recipient, and 666 for any
 * exception.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using GenDotNet20;
using log4net;
using log4net.Config;
using CryptoGenDotNet;

namespace MailGenDotNet {
    public class Mail: IDisposable {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The finalizer only runs Dispose, which marks the instance and releases nothing else.
        /// </summary>
        ~Mail() {
            Dispose();
        }

        public void Dispose() {
            // The flag makes repeated calls do nothing, and GC.SuppressFinalize stops the
            // finalizer from running after an explicit Dispose.
            if (!_isDispose) {
                _isDispose = true;
                GC.SuppressFinalize(this);
            }
        }

        #region Atributos
        private Methods methods = new Methods();
        private Crypto crypto = new Crypto();

        private bool _isDispose = false;
        /// <summary>
        /// ThreadStatic gives each thread its own copy, and the validation callback reads the copy
        /// of the thread it runs on.
        /// </summary>
        [ThreadStatic]
        private static bool noValidarCertificado;
        #endregion
        #region Metodos Publicos

        public Mail() {
            // log4net is configured from the application configuration every time an instance is
            // created.
            XmlConfigurator.Configure();
            log.Info("Mail...");
        }

        public void enviarCorreo(string from, string to, string cc, string subject, string body, bool isBodyHtml, string mailPriority, ArrayList attachments,
                    string smtpHost, int portSmtp, bool usarssl, bool validarcertificadodigital, bool requiereautentificacion, string dominio, string nombreusuario, string password,
                    ref long codigoRetorno, ref string mensaje) {
            // mensaje is overwritten on every path below, so this text only reaches the log.
            mensaje = " Enviando correo DE: " + crypto.cryptoMethod(from, true) + ", PARA: " + crypto.cryptoMethod(to, true);
            log.Info(mensaje);
            log.Info("cc: " + crypto.cryptoMethod(cc, true));
            log.Info("subject: " + crypto.cryptoMethod(subject, true));
            log.Info("body: " + crypto.cryptoMethod(body, true));

            // A whitespace-only sender is rejected too: "  " trims to empty and yields 444.
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(from.Trim())) {
                codigoRetorno = 444;
                mensaje = "ERROR: remitente no puede ser vacio";
                log.Warn(mensaje);
            } else if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(to.Trim())) {
                codigoRetorno = 445;
                mensaje = "ERROR: Destinatario no puede ser vacio";
                log.Warn(mensaje);
            } else {
                // Disposing the message at the end of the using block also disposes any
                // attachments still in it.
                using (MailMessage mensajeCorreo = new MailMessage()) {
                    try {
                        #region Para No Validar Certificado
                        if (usarssl) {
                            noValidarCertificado = !validarcertificadodigital;
                            // The callback is set for the whole process and stays installed after
                            // this call. It accepts a certificate with no policy errors, or any
                            // certificate when the flag is true.
                            ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
                                return sslPolicyErrors == SslPolicyErrors.None || noValidarCertificado;
                            };
                        }
                        #endregion
                        mensajeCorreo.From = new MailAddress(from);
                        //En el campo to, se puede enviar varios e-mail separados por ';'
                        if (!string.IsNullOrEmpty(to)) {
                            foreach (string direccion in to.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                                mensajeCorreo.To.Add(direccion);
                            }
                        }
                        //En el campo cc, se puede enviar varios e-mail separados por ';'
                        if (!string.IsNullOrEmpty(cc)) {
                            foreach (string direccion in cc.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                                mensajeCorreo.CC.Add(direccion);
                            }
                        }
                        mensajeCorreo.Subject = subject?.Trim();
                        // A null or empty priority leaves the MailMessage default. Any
                        // unrecognised text, compared in lower case, falls back to Normal.
                        if (!string.IsNullOrEmpty(mailPriority)) {
                            if (mailPriority.ToLower() == "high") {
                                mensajeCorreo.Priority = MailPriority.High;
                            } else if (mailPriority.ToLower() == "low") {
                                mensajeCorreo.Priority = MailPriority.Low;
                            } else if (mailPriority.ToLower() == "normal") {
                                mensajeCorreo.Priority = MailPriority.Normal;
                            } else {
                                mensajeCorreo.Priority = MailPriority.Normal;
                            }
                        }

                        mensajeCorreo.IsBodyHtml = isBodyHtml;
                        mensajeCorreo.Body = body;

                        if (attachments != null) {
                            // Null entries are skipped. An entry that is not an Attachment fails
                            // the cast and ends in the catch with code 666.
                            for (int i = 0; i < attachments.Count; i++) {
                                if (attachments [i] != null) {
                                    mensajeCorreo.Attachments.Add((Attachment)attachments [i]);
                                }
                            }
                        }

                        SmtpClient smtp = new SmtpClient();
                        smtp.Host = smtpHost;
                        // A port of 0 keeps the SmtpClient default port.
                        if (portSmtp != 0) {
                            smtp.Port = portSmtp;
                        }

                        smtp.EnableSsl = usarssl;

                        // Credentials are set only when authentication is requested and a user
                        // name is given. A non-empty domain selects the three-argument
                        // NetworkCredential.
                        if (requiereautentificacion && !string.IsNullOrEmpty(nombreusuario)) {
                            smtp.UseDefaultCredentials = false;

                            smtp.Credentials = !string.IsNullOrEmpty(dominio) ?
                             new NetworkCredential(nombreusuario, password, dominio) :
                             new NetworkCredential(nombreusuario, password);
                        }


                        // Send blocks until the server accepts the message or throws, and code 0
                        // is set only after it returns.
                        smtp.Send(mensajeCorreo);
                        codigoRetorno = 0;
                        mensaje = "Correo Enviado";
                        log.Info(mensaje);
                    } catch (Exception exc) {
                        //Liberar
                        for (int i = mensajeCorreo.Attachments.Count - 1; i >= 0; i--) {
                            mensajeCorreo.Attachments.RemoveAt(i);
                        }
                        codigoRetorno = 666;
                        mensaje = "EXCEPCION " + exc.Message + ", " + exc.StackTrace + ", " + exc.StackTrace;
                        log.Error(mensaje);
                        // The inner exception is logged on its own because mensaje carries only
                        // the outer message and stack trace.
                        log.Error(exc.InnerException);
                    } finally {
                        // Resetting only when SSL was used is enough, because the flag is set only
                        // in that case.
                        if (usarssl) {
                            //Resetear para propositos futuros 
                            noValidarCertificado = false;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
