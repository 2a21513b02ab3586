/*
 * Opens an unsecured, sessionful net.tcp channel for contract T, with FormateadorTiposConocidos
 * formatting each operation's messages.
 */
using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds the sessionful channel to net.tcp://{servidor}:{puerto}/{T's name less its leading I}.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private T channel;

        public ServiceWrapper(string servidor, string puerto)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name.Substring(1)));
            FormateadorTiposConocidos.Aplicar(factory.Endpoint.Contract);
            channel = factory.CreateChannel();
        }

        public T Channel
        {
            get { return channel; }
        }
    }
}
