using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace KactusDiscovery
{
    /// <summary>
    /// Mono's DataContract formatter ignores an operation's KnownTypes, so an object that carries
    /// an object[] does not serialize. This formatter hands them to DataContractSerializer and
    /// keeps the wrapper element, part names and namespaces of the operation's message
    /// description, so the messages stay those that WCF sends. It serves both ends.
    /// </summary>
    public class FormateadorTiposConocidos : IOperationBehavior, IClientMessageFormatter, IDispatchMessageFormatter
    {
        private OperationDescription operacion;
        private ParameterInfo[] parametros;

        /// <summary>
        /// Puts the formatter on every operation of the contract in place of the
        /// DataContractSerializerOperationBehavior.
        /// </summary>
        public static void Aplicar(ContractDescription contrato)
        {
            foreach (OperationDescription op in contrato.Operations)
            {
                op.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                op.Behaviors.Add(new FormateadorTiposConocidos());
            }
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
            Asignar(operationDescription);
            clientOperation.Formatter = this;
            clientOperation.SerializeRequest = true;
            clientOperation.DeserializeReply = true;
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            Asignar(operationDescription);
            dispatchOperation.Formatter = this;
            dispatchOperation.DeserializeRequest = true;
            dispatchOperation.SerializeReply = true;
        }

        public void Validate(OperationDescription operationDescription)
        {
        }

        public Message SerializeRequest(MessageVersion messageVersion, object[] parameters)
        {
            return Crear(messageVersion, operacion.Messages[0], parameters, null);
        }

        public object DeserializeReply(Message message, object[] parameters)
        {
            return Leer(message, operacion.Messages[1], parameters);
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            Leer(message, operacion.Messages[0], parameters);
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            return Crear(messageVersion, operacion.Messages[1], parameters, result);
        }

        private void Asignar(OperationDescription operationDescription)
        {
            operacion = operationDescription;
            parametros = operationDescription.SyncMethod.GetParameters();
        }

        private Message Crear(MessageVersion version, MessageDescription mensaje, object[] valores, object resultado)
        {
            return Message.CreateMessage(version, mensaje.Action, new Cuerpo(writer =>
            {
                writer.WriteStartElement(mensaje.Body.WrapperName, mensaje.Body.WrapperNamespace);
                if (TieneResultado(mensaje))
                    Serializador(mensaje.Body.ReturnValue).WriteObject(writer, resultado);
                for (int i = 0; i < mensaje.Body.Parts.Count; i++)
                    Serializador(mensaje.Body.Parts[i]).WriteObject(writer, valores[Indice(mensaje.Body.Parts[i], i, valores)]);
                writer.WriteEndElement();
            }));
        }

        private object Leer(Message message, MessageDescription mensaje, object[] valores)
        {
            XmlDictionaryReader reader = message.GetReaderAtBodyContents();
            reader.ReadStartElement(mensaje.Body.WrapperName, mensaje.Body.WrapperNamespace);
            object resultado = null;
            if (TieneResultado(mensaje))
                resultado = Serializador(mensaje.Body.ReturnValue).ReadObject(reader);
            for (int i = 0; i < mensaje.Body.Parts.Count; i++)
                valores[Indice(mensaje.Body.Parts[i], i, valores)] = Serializador(mensaje.Body.Parts[i]).ReadObject(reader);
            return resultado;
        }

        private bool TieneResultado(MessageDescription mensaje)
        {
            return mensaje.Body.ReturnValue != null && mensaje.Body.ReturnValue.Type != typeof(void);
        }

        private DataContractSerializer Serializador(MessagePartDescription parte)
        {
            return new DataContractSerializer(parte.Type, parte.Name, parte.Namespace, operacion.KnownTypes);
        }

        /// <summary>
        /// Mono passes the full parameter array in some calls and only the in or out values in
        /// others: the position in the method counts when the array is as long as its parameters,
        /// else the order of the parts.
        /// </summary>
        private int Indice(MessagePartDescription parte, int orden, object[] valores)
        {
            if (valores.Length != parametros.Length)
                return orden;
            return Array.FindIndex(parametros, p => p.Name == parte.Name);
        }

        private class Cuerpo : BodyWriter
        {
            private Action<XmlDictionaryWriter> escribir;

            public Cuerpo(Action<XmlDictionaryWriter> escribir) : base(true)
            {
                this.escribir = escribir;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                escribir(writer);
            }
        }
    }
}
