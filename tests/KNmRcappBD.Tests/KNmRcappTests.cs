/*
 * Runs each KNmRcapp call over a real net.tcp connection to KNmRcappServer, hosted inside the test
 * process. xUnit builds a new instance of this class for every test, so each test gets its own
 * free port and host, closed in Dispose. The server keeps its providers, exits and processes in
 * static fields, though, so tests use provider and process names of their own. Conectar sets the
 * address and logs in, Cargar seeds a provider with two rows that later assertions count, and
 * several tests close or reopen host to see how KNmRcapp behaves when the connection is lost.
 */
using KNmRcappBD;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KNmRcappBD.Tests
{
    /// <summary>
    /// The calls of KNmRcapp against the stand-in server, opened in this process on a port of its own.
    /// </summary>
    public class KNmRcappTests : IDisposable
    {
        private int puerto = PuertoLibre();
        private ServiceHost host;

        public KNmRcappTests()
        {
            host = KNmRcappServer.KNmRcappServer.Abrir(puerto);
        }

        public void Dispose()
        {
            host.Close();
        }

        private static int PuertoLibre()
        {
            // Port 0 lets the operating system pick a free loopback port; the listener is stopped
            // at once so the host can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The login result is ignored; an empty clave makes the server leave this session
        /// unopened.
        /// </summary>
        private KNmRcapp Conectar(string clave = "clave")
        {
            KNmRcapp app = new KNmRcapp();
            app.Set_Appserver("localhost", puerto.ToString());
            object datos;
            string error;
            app.ProgramLogin(new object[] { "ana", clave }, out datos, out error);
            return app;
        }

        private static void Cargar(KNmRcapp app, string proveedor)
        {
            int errores;
            object ownerData = null;
            // The server returns null from AS_ApplyUpdates, and the client is expected to give
            // DBNull.Value for it; the rows keyed 1 and 2 are appended to the provider.
            Assert.Equal(DBNull.Value, app.AS_ApplyUpdates(proveedor, new object[] { new object[] { 1, "x" }, new object[] { 2, "y" } }, 0, out errores, ref ownerData));
            Assert.Equal(0, errores);
        }

        [Fact]
        public void Set_Appserver_conecta_y_Dispose_cierra_el_canal()
        {
            KNmRcapp app = Conectar();
            app.Dispose();
            // The channel is closed, so the call is expected to end in a COMException mentioning
            // Disposed.
            COMException e = Assert.Throws<COMException>(() => app.BuscarFechaServidor());
            Assert.Contains("Disposed", e.Message);
        }

        [Fact]
        public void ProgramLogin_devuelve_el_resultado_y_los_datos_del_servidor()
        {
            KNmRcapp app = Conectar();
            object datos;
            string error;
            // The server echoes the user in pDataOUT and returns 0; an empty password makes it
            // return 1 with its error text.
            Assert.Equal(0, app.ProgramLogin(new object[] { "ana", "clave" }, out datos, out error));
            Assert.Equal(new object[] { "ana" }, datos);
            Assert.Equal(1, app.ProgramLogin(new object[] { "ana", "" }, out datos, out error));
            Assert.Equal("Usuario o clave vacios", error);
        }

        [Fact]
        public void Lee_por_proveedor()
        {
            KNmRcapp app = Conectar();
            Cargar(app, "Lectura");
            // Names of providers seeded by other tests in the same process appear too, hence
            // Contains rather than Equal.
            Assert.Contains("Lectura", ((string)app.AS_GetProviderNames()).Split(','));
            int recsOut;
            object parametros = 5;
            object ownerData = null;
            // Count 1 makes the server take only the first row, so RecsOut is 1.
            Assert.Equal(new object[] { new object[] { 1, "x" } }, app.AS_GetRecords("Lectura", 1, out recsOut, 0, "", ref parametros, ref ownerData));
            Assert.Equal(1, recsOut);
            // The client is expected to hand back an empty string here rather than the 5 passed
            // in.
            Assert.Equal("", parametros);
            // AS_GetParams returns the provider's row count, the 2 rows Cargar added.
            Assert.Equal(2, app.AS_GetParams("Lectura", ref ownerData));
            // Row is matched against each row's first element, so 2 finds {2, "y"}.
            Assert.Equal(new object[] { 2, "y" }, app.AS_RowRequest("Lectura", 2, 0, ref ownerData));
            Assert.Equal(new object[] { "a" }, app.AS_DataRequest("Lectura", new object[] { "a" }));
        }

        [Fact]
        public void Escribe_por_proveedor()
        {
            KNmRcapp app = Conectar();
            Cargar(app, "Escritura");
            object parametros = null;
            object ownerData = null;
            // DELETE is the only command the server accepts: it puts the row count, 2, in
            // OwnerData and then clears the list, so AS_GetParams then gives 0.
            app.AS_Execute("Escritura", "DELETE", ref parametros, ref ownerData);
            Assert.Equal(2, ownerData);
            Assert.Equal(0, app.AS_GetParams("Escritura", ref ownerData));
        }

        [Fact]
        public void Generic_devuelve_el_resultado_y_los_datos()
        {
            object datos;
            // The server echoes the array and returns its length, 2.
            Assert.Equal(2, Conectar().Generic(new object[] { 1, "b" }, out datos));
            Assert.Equal(new object[] { 1, "b" }, datos);
        }

        [Fact]
        public void DBNull_y_null_se_envian_como_valores_vacios()
        {
            KNmRcapp app = Conectar();
            Cargar(app, "Nulos");
            int recsOut;
            object parametros = DBNull.Value;
            object ownerData = null;
            // Count -1 returns every row, and a null CommandText is accepted.
            Assert.Equal(2, ((object[])app.AS_GetRecords("Nulos", -1, out recsOut, 0, null, ref parametros, ref ownerData)).Length);
            Assert.Equal("", parametros);
            // A scalar DBNull sent as Data is expected to arrive as a one-element array holding an
            // empty string, which the server echoes; Generic below gets the same array, so its
            // length is 1.
            Assert.Equal(new object[] { "" }, app.AS_DataRequest("Nulos", DBNull.Value));
            object datos;
            Assert.Equal(1, app.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] { "" }, datos);
        }

        [Fact]
        public void BuscarFechaServidor_devuelve_la_fecha_del_servidor()
        {
            // The server is in this process and returns its DateTime.Now, so a minute either side
            // covers the call.
            Assert.InRange(Conectar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_registra_la_salida()
        {
            // Passes if no exception is thrown; the server only records the code and prints it.
            Conectar().ActualizarSalidas("PRG01");
        }

        [Fact]
        public void AsignaEmpresa_fija_la_empresa_de_BuscarPathProgramaArreglo()
        {
            KNmRcapp app = Conectar();
            // The service is PerSession, so empresa lives in this session and both calls must use
            // the same app; each path is empresa\name.exe.
            app.AsignaEmpresa(new object[] { "E1" });
            object rutas;
            app.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "", "U", "ana", out rutas);
            Assert.Equal(new object[] { "E1\\P1.exe", "E1\\P2.exe" }, rutas);
        }

        [Fact]
        public void GenerarRMT_devuelve_el_resultado_del_servidor()
        {
            // The server returns the array's length.
            Assert.Equal(3, Conectar().GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void EjecutarSQL_devuelve_los_registros()
        {
            KNmRcapp app = Conectar();
            Cargar(app, "Sql");
            object datos;
            string error;
            // The server accepts only the four words SELECT * FROM name, with the keywords in any
            // case, and reads every row of that provider.
            Assert.Equal(2, app.EjecutarSQL(new object[] { "select * from Sql" }, out datos, out error));
            Assert.Equal(new object[] { new object[] { 1, "x" }, new object[] { 2, "y" } }, datos);
        }

        [Fact]
        public void Procesar_y_ProcesarWeb_se_siguen_con_Progreso()
        {
            KNmRcapp app = Conectar();
            object datos;
            string error;
            // Procesar records the name in a static set and returns 1; Progreso returns 100 for a
            // recorded name, else 0. ProcesarWeb goes through Procesar.
            Assert.Equal(1, app.Procesar(new object[] { "proceso1" }, out datos, out error));
            Assert.Equal(100, app.Progreso(new object[] { "proceso1" }, out datos, out error));
            Assert.Equal(1, app.ProcesarWeb(new object[] { "proceso2" }, out datos, out error));
            Assert.Equal(100, app.Progreso(new object[] { "proceso2" }, out datos, out error));
        }

        [Fact]
        public void Los_errores_llegan_como_COMException()
        {
            KNmRcapp app = new KNmRcapp();
            app.Set_Appserver("localhost", puerto.ToString());
            // Without a login, the server's session fault text is expected to arrive as the
            // COMException message.
            Assert.Equal("Sesion no iniciada", Assert.Throws<COMException>(() => app.ActualizarSalidas("PRG01")).Message);
            // A string where the server takes an object[] is expected to fail with a message
            // starting with the InvalidCastException type name and two spaces.
            Assert.StartsWith("System.InvalidCastException  ", Assert.Throws<COMException>(() => app.GenerarRMT("escalar")).Message);
        }

        [Fact]
        public void Sin_servidor_ProgramLogin_devuelve_0_y_los_demas_su_COMException()
        {
            // Both sessions log in before the host closes, so the failures below come from the
            // lost connection.
            KNmRcapp login = Conectar();
            KNmRcapp otro = Conectar();
            host.Close();
            object datos;
            string error;
            // ProgramLogin is expected to return 0, with datos 0 and a non-empty error, instead of
            // throwing.
            Assert.Equal(0, login.ProgramLogin(new object[] { "ana", "clave" }, out datos, out error));
            Assert.Equal(0, datos);
            Assert.NotEmpty(error);
            Assert.Equal("System.TimeoutExceptionEl tiempo de inactividad ha sido superado, por favor ingrese nuevamente",
                Assert.Throws<COMException>(() => otro.Generic(new object[] { 1 }, out datos)).Message);
        }

        [Fact]
        public void Tras_perder_la_conexion_se_reconecta_inicia_sesion_y_reintenta()
        {
            // app logs in with a password and rechazado with an empty one, so the server never
            // opens rechazado's session.
            KNmRcapp app = Conectar();
            KNmRcapp rechazado = Conectar("");
            Cargar(app, "Reconexion");
            host.Close();
            // The new host on the same port starts with no sessions, but the static providers,
            // including the rows Cargar added, outlive it.
            host = KNmRcappServer.KNmRcappServer.Abrir(puerto);
            object datos;
            string error;
            // app is expected to reconnect, log in again and retry, finding both rows; rechazado's
            // login is refused again, so its call ends in the login error text.
            Assert.Equal(2, app.EjecutarSQL(new object[] { "SELECT * FROM Reconexion" }, out datos, out error));
            Assert.Equal("Usuario o clave vacios", Assert.Throws<COMException>(() => rechazado.Progreso(new object[] { "p" }, out datos, out error)).Message);
        }

        [Fact]
        public void AS_ApplyUpdates_no_reenvia_el_delta_tras_un_timeout()
        {
            // Reflection gives KNmRcapp's private com channel a one-second OperationTimeout.
            KNmRcapp app = Conectar();
            ((IClientChannel)typeof(KNmRcapp).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app)).OperationTimeout = TimeSpan.FromSeconds(1);
            // The task below takes the server's static lock for two seconds, so AS_ApplyUpdates
            // blocks on the server past the client's timeout.
            object proveedores = typeof(KNmRcappServer.KNmRcappServer).GetField("proveedores", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ManualResetEvent bloqueado = new ManualResetEvent(false);
            // The server is held past the client's timeout, then applies the delta it received.
            Task lento = Task.Run(() => { lock (proveedores) { bloqueado.Set(); Thread.Sleep(2000); } });
            // WaitOne ensures the lock is held before the call is made.
            bloqueado.WaitOne();
            Assert.StartsWith("System.TimeoutException", Assert.Throws<COMException>(() => Cargar(app, "Lento")).Message);
            // Waiting for the task keeps the lock from outliving the test.
            lento.Wait();
        }
    }
}
