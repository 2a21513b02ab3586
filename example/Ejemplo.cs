// Does the COM client's part: Ejemplo.exe server port user password
using KNmRcappBD;
using System;

namespace Ejemplo
{
    /// <summary>
    /// Connects to the server named on the command line, logs in, and on success prints the
    /// provider names and the server date.
    /// </summary>
    public class Ejemplo
    {
        public static void Main(string[] args)
        {
            KNmRcapp app = new KNmRcapp();
            app.Set_Appserver(args[0], args[1]);
            object datos;
            string error;
            int res = app.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error);
            Console.WriteLine("ProgramLogin: " + res + " " + error);
            // Only a login result of 0 leads on to the two further calls; any other result leaves
            // the server's reason in error.
            if (res == 0)
            {
                Console.WriteLine("AS_GetProviderNames: " + app.AS_GetProviderNames());
                Console.WriteLine("BuscarFechaServidor: " + app.BuscarFechaServidor());
            }
            // Dispose runs on both paths.
            app.Dispose();
        }
    }
}
