/*
 * Sends one mail from the command line, passing the sixteen arguments to Mail.enviarCorreo in the
 * same order and printing the return code and message it writes back.
 */
using System;
using System.Collections;
using System.Net.Mail;
using MailGenDotNet;

namespace Ejemplo {
    public class Programa {
        //Argumentos en el orden de enviarCorreo; los adjuntos son rutas separadas por ';'
        public static void Main(string[] a) {
            ArrayList adjuntos = new ArrayList();
            // Empty entries are dropped, so an empty argument or a trailing ';' adds no
            // attachment.
            foreach (string ruta in a[7].Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries)) {
                adjuntos.Add(new Attachment(ruta));
            }
            long codigoRetorno = 0;
            string mensaje = null;
            new Mail().enviarCorreo(a[0], a[1], a[2], a[3], a[4], bool.Parse(a[5]), a[6], adjuntos, a[8], int.Parse(a[9]), bool.Parse(a[10]), bool.Parse(a[11]),
                bool.Parse(a[12]), a[13], a[14], a[15], ref codigoRetorno, ref mensaje);
            Console.WriteLine(codigoRetorno + " " + mensaje);
        }
    }
}
