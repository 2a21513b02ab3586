// Stand-in for the application server behind IKNmRcappWCF, which these machines lack. It serves
// the contract on net.tcp://localhost:PORT/KNmRcappWCF and keeps its data in memory, shared by all
// sessions of the process.
using KactusDiscovery;
using KNmRcappBD.ServiceReference;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace KNmRcappServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmRcappServer : IKNmRcappWCF
    {
        private static Dictionary<string, List<object[]>> proveedores = new Dictionary<string, List<object[]>>();
        private static List<string> salidas = new List<string>();
        private static HashSet<string> procesosTerminados = new HashSet<string>();
        private bool sesionIniciada;
        private string empresa = "";

        public static void Main(string[] args)
        {
            Abrir(args.Length > 0 ? int.Parse(args[0]) : 8523);
            Console.WriteLine("KNmRcappServer escuchando");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the host on the given port and returns it.
        /// </summary>
        public static ServiceHost Abrir(int port)
        {
            ServiceHost host = new ServiceHost(typeof(KNmRcappServer));
            FormateadorTiposConocidos.Aplicar(host.AddServiceEndpoint(typeof(IKNmRcappWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + port + "/KNmRcappWCF").Contract);
            host.Open();
            return host;
        }

        private void ValidarSesion()
        {
            if (!sesionIniciada)
                throw new FaultException("Sesion no iniciada");
        }

        private List<object[]> Proveedor(string ProviderName)
        {
            ValidarSesion();
            lock (proveedores)
            {
                if (!proveedores.ContainsKey(ProviderName))
                    throw new FaultException("Proveedor desconocido: " + ProviderName);
                return proveedores[ProviderName];
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            ValidarSesion();
            lock (proveedores)
            {
                if (!proveedores.ContainsKey(ProviderName))
                    proveedores[ProviderName] = new List<object[]>();
                proveedores[ProviderName].AddRange(((object[])Delta).Cast<object[]>());
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            List<object[]> registros = Proveedor(ProviderName);
            lock (proveedores)
            {
                object[] result = (Count < 0 ? registros : registros.Take(Count)).ToArray<object>();
                RecsOut = result.Length;
                return result;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            ValidarSesion();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            ValidarSesion();
            lock (proveedores)
                return string.Join(",", proveedores.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            List<object[]> registros = Proveedor(ProviderName);
            lock (proveedores)
                return registros.Count;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            List<object[]> registros = Proveedor(ProviderName);
            lock (proveedores)
                return registros.FirstOrDefault(r => object.Equals(r[0], Row));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            List<object[]> registros = Proveedor(ProviderName);
            if (CommandText != "DELETE")
                throw new FaultException("Comando no soportado: " + CommandText);
            lock (proveedores)
            {
                OwnerData = registros.Count;
                registros.Clear();
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            sesionIniciada = pDataIN.Length == 2 && !string.IsNullOrEmpty(pDataIN[0] as string) && !string.IsNullOrEmpty(pDataIN[1] as string);
            if (!sesionIniciada)
            {
                pStError = "Usuario o clave vacios";
                return 1;
            }
            pDataOUT = new object[] { pDataIN[0] };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            ValidarSesion();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            ValidarSesion();
            lock (salidas)
                salidas.Add(pStCodProg);
            Console.WriteLine("Salida: " + pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            ValidarSesion();
            pDataOUT = pArrPrograma.Select(p => (object)(empresa + "\\" + p + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            ValidarSesion();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            ValidarSesion();
            empresa = (string)pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            ValidarSesion();
            pDataOUT = null;
            pStError = "";
            string[] palabras = ((string)pDataIN[0]).Split(' ');
            if (palabras.Length != 4 || palabras[0].ToUpper() != "SELECT" || palabras[1] != "*" || palabras[2].ToUpper() != "FROM")
            {
                pStError = "Sentencia no soportada: " + pDataIN[0];
                return 0;
            }
            int recsOut;
            object ownerData = null;
            object[] parametros = null;
            pDataOUT = (object[])AS_GetRecords(palabras[3], -1, out recsOut, 0, "", ref parametros, ref ownerData);
            return recsOut;
        }

        public int Procesar(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            ValidarSesion();
            lock (procesosTerminados)
                procesosTerminados.Add((string)pDataIn[0]);
            pDataOut = new object[] { pDataIn[0] };
            pStError = "";
            return 1;
        }

        public int Progreso(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            ValidarSesion();
            pDataOut = new object[] { pDataIn[0] };
            pStError = "";
            lock (procesosTerminados)
                if (procesosTerminados.Contains((string)pDataIn[0]))
                    return 100;
            pStError = "Proceso no terminado: " + pDataIn[0];
            return 0;
        }

        public int ProcesarWeb(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            return Procesar(pDataIn, out pDataOut, out pStError);
        }
    }
}
