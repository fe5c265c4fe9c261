using System;
using System.IO;

namespace Display
{
    class Log
    {
        public Log()
        {
        }

        /// <summary>
        /// Opens log.txt in the current working directory in append mode, writes one line per
        /// exception and closes it, so each call opens the file again.
        /// </summary>
        public static void GravarLog(Exception ex)
        {
            // acrescenta ao final do arquivo existente
            TextWriter arqSaida = File.AppendText("log.txt");
            // grava a data e a mensagem de erro no arquivo
            arqSaida.WriteLine(DateTime.Now.ToString() + " " + ex.Message + " " + ex.StackTrace + "\n");
            // Flush
            arqSaida.Flush();
            // Encerra a gravação da exception
            arqSaida.Close();
        }

    }
}
