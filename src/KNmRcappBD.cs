/*
 * Wraps a sessionful WCF service (IKNmRcappWCF) in a COM-visible object, so COM clients can call
 * it through IKNmRcapp, IAppServer or the AutoDual class interface. Set_Appserver must run first:
 * it stores server and port and builds the channel in com, which every forwarding method uses.
 * ProgramLogin should come next, because it keeps its input in g_data_in. InicializaServer replays
 * that login on a fresh channel when some methods retry once after a communication failure; a new
 * channel starts a new session, hence the second login. Each method turns COM variants (DBNull,
 * single values) into the object[] the contract needs and rethrows WCF exceptions as COMException;
 * Dispose closes or aborts the channel.
 */
using Midas;
using KactusDiscovery;
using KNmRcappBD.ServiceReference;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KNmRcappBD
{
    /// <summary>
    /// The Guid fixes the CLSID and the ProgId is the name used for late-bound creation, so
    /// registered COM clients depend on both. AutoDual exposes every public method, including the
    /// AS_ ones, on the class interface.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A1792A41-7049-466F-B7EB-A46C4A2CE66C")]
    [ProgId("KNmRcappBD.KNmRcapp")]
    public class KNmRcapp : IKNmRcapp, IAppServer, IDisposable
    {
        /// <summary>
        /// Null until Set_Appserver runs; any call before then throws NullReferenceException, which
        /// the general handlers wrap in a COMException.
        /// </summary>
        private IKNmRcappWCF com;
        /// <summary>
        /// The last login input, kept by ProgramLogin so that InicializaServer can log in again
        /// with the same data after reconnecting.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Written only by the re-login inside InicializaServer; nothing in this class reads it
        /// back.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Appended after the exception type name, with no separator in the AS_ and Generic methods
        /// and with two spaces in the later ones.
        /// </summary>
        private string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Server and port from the last Set_Appserver call, reused by InicializaServer to rebuild
        /// the channel.
        /// </summary>
        private string g_servidor;
        private string g_puerto;

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result reaches the COM caller as DBNull (a variant Null) rather than as
                // an empty variant.
                return result != null ? result : System.DBNull.Value;
            }
            catch (FaultException e)
            {
                // FaultException derives from CommunicationException, so this handler must stay
                // above the CommunicationException one. Otherwise a server-side fault would
                // trigger a reconnect and a second call instead of surfacing its message.
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // One retry only: the channel is rebuilt, login is replayed, and the call is sent
                // again. An exception from this second call leaves the method as thrown, without
                // being wrapped in a COMException.
                InicializaServer();
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return result != null ? result : System.DBNull.Value;
            }
            catch (TimeoutException e)
            {
                // The server may still apply the delta after the timeout, so it is not sent again:
                // reconnect, log in again and report the timeout to the caller.
                InicializaServer();
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                // Any other exception, such as a null channel or a bad cast inside the try,
                // reaches COM with its full type name as a prefix.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command text becomes an empty string before it is sent to the service.
            if (CommandText == null)
                CommandText = "";
            // A COM Null here is first replaced with "" and then wrapped below, so the service
            // receives { "" }.
            if (Params is System.DBNull)
                Params = "";
            object[] p;
            // An array is passed through as is; any single value is wrapped, for example Params =
            // 5 becomes p = { 5 }.
            if (Params is object[])
                p = (object[])Params;
            else
            {
                p = new object[1];
                p[0] = Params;
            }
            try 
            {
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p, ref OwnerData);
                // On success the caller always gets Params back as an empty string. Whatever the
                // service writes into p stays local to this method.
                Params = "";
                return result;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException e)
            {
                // Unlike the other AS_ methods, a read by GetRecords is also retried after a
                // timeout, once, on a rebuilt and logged-in channel.
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] p;
            // A non-Null value must already be an object[]; this cast runs outside the try, so a
            // wrong type leaves as InvalidCastException and is not turned into a COMException. A
            // COM Null becomes { "" }.
            if (!(Data is System.DBNull))
                p = (object[])Data;
            else
            {
                p = new object[1];
                p[0] = "";
            }  
            try
            {
                return com.AS_DataRequest(ProviderName, p);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, p);
            }
            catch (TimeoutException e)
            {
                // After a timeout the channel is kept as it is and no retry happens; only a
                // CommunicationException rebuilds it.
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// The only AS_ method with no reconnect path: a CommunicationException is reported at once
        /// as a COMException carrying just its message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast, so the value is saved even if it is not an object[] and
                // the login then fails.
                g_data_in = p_data_in;
                object[] p1 = (object[])p_data_in;
                object[] p2 ;
                int res = com.ProgramLogin(p1, out p2, out p_txtError);
                // Copied through a local because the contract's out parameter is object[] while
                // the COM signature uses object.
                p_data_out = p2;
                return res;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                // Communication failures and timeouts do not throw here: the method returns 0 with
                // p_data_out set to the integer 0 and the message in p_txtError. Because
                // InicializaServer throws only on 1, such a failed re-login does not stop the
                // retry that follows it.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pIn;
            // Same COM Null handling as AS_DataRequest: Null becomes { "" }, and a non-array value
            // fails the cast outside the try.
            if (pDataIN is System.DBNull)
            {
                pIn = new object[1];
                pIn[0] = "";
            }
            else
                pIn = (object[])pDataIN;
            try
            {
                object[] p2;
                int rs = com.Generic(pIn, out p2);
                pDataOUT = p2;
                return rs;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                // This method and the ones after it put two spaces between the type name and the
                // message.
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast sits inside the try, so a non-array argument comes back as a
                // COMException prefixed with System.InvalidCastException.
                object[] p1 = (object[])pArrPrograma;
                object[] p2;
                com.BuscarPathProgramaArreglo(p1, pStParams, pStTipUsua, pStCodUsua, out p2);
                pDataOUT = p2;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] pIn = (object[])pDataIN;
                return com.GenerarRMT(pIn);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] pIn = (object[])pDataIN;
                com.AsignaEmpresa(pIn);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pIn = (object[])pDataIN;
                object[] pOut;
                int res = com.EjecutarSQL(pIn, out pOut, out pStError);
                pDataOUT = pOut;
                return res;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                // EjecutarSQL retries once after a communication failure or a timeout, recasting
                // the input inside the handler because the try-block locals are out of scope here.
                InicializaServer();
                object[] pIn = (object[])pDataIN;
                object[] pOut;
                int res = com.EjecutarSQL(pIn, out pOut, out pStError);
                pDataOUT = pOut;
                return res;
            }
            catch (TimeoutException e)
            {
                InicializaServer();
                object[] pIn = (object[])pDataIN;
                object[] pOut;
                int res = com.EjecutarSQL(pIn, out pOut, out pStError);
                pDataOUT = pOut;
                return res;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int Procesar(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] p1 = (object[])pDataIn;
                object[] p2;
                int res = com.Procesar(p1, out p2, out pStError);
                pDataOut = p2;
                return res;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                // Like ProgramLogin, Procesar reports transport failures and timeouts as a return
                // value of 0, with pDataOut set to the integer 0 and the message in pStError,
                // instead of throwing.
                pDataOut = 0;
                pStError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                pDataOut = 0;
                pStError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int Progreso(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] p1 = (object[])pDataIn;
                object[] p2;
                int res = com.Progreso(p1, out p2, out pStError);
                pDataOut = p2;
                return res;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                // Progreso retries once after a communication failure or a timeout; an exception
                // from the second call is not wrapped.
                InicializaServer();
                object[] p1 = (object[])pDataIn;
                object[] p2;
                int res = com.Progreso(p1, out p2, out pStError);
                pDataOut = p2;
                return res;
            }
            catch (TimeoutException e)
            {
                InicializaServer();
                object[] p1 = (object[])pDataIn;
                object[] p2;
                int res = com.Progreso(p1, out p2, out pStError);
                pDataOut = p2;
                return res;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int ProcesarWeb(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] p1 = (object[])pDataIn;
                object[] p2;
                int res = com.ProcesarWeb(p1, out p2, out pStError);
                pDataOut = p2;
                return res;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException e)
            {
                // ProcesarWeb never retries; both transport failures and timeouts come back as a
                // COMException carrying the inactivity message.
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Needs Set_Appserver and ProgramLogin to have run earlier, since it reuses their stored
        /// server, port and login data. A login result of 1 ends the retry with the server's error
        /// text as a COMException.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_puerto);
            // This calls the public ProgramLogin, which writes g_data_in again with the same value
            // and applies its own exception handling to the re-login.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }

        public void Set_Appserver(string valueA, string valueB)
        {
            g_servidor = valueA;
            g_puerto = valueB;
            // Each call builds a fresh channel. The previous one, faulted or not, is aborted.
            if (com != null)
                ((IClientChannel)com).Abort();
            // The new proxy replaces com, so calls made after this point go to the new server and
            // port and belong to a new session that has not logged in yet.
            com = new ServiceWrapper<IKNmRcappWCF>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public void Dispose()
        {
            if (com != null)
            {
                // Close on a faulted WCF channel throws, so a faulted channel is aborted instead.
                // com is not cleared afterwards.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }
    }

    /// <summary>
    /// Declares the COM-facing methods other than the AS_ ones. Method order here sets the vtable
    /// layout that early-bound COM clients compile against, so reordering or inserting members
    /// breaks them.
    /// </summary>
    [ComVisible(true)]
    [Guid("DB1831EA-5208-4914-84A7-091E1EC14B4F")]
    public interface IKNmRcapp
    {
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        System.DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int Procesar(object pDataIn, out object pDataOut, out string pStError);
        int Progreso(object pDataIn, out object pDataOut, out string pStError);
        int ProcesarWeb(object pDataIn, out object pDataOut, out string pStError);
    }
}
