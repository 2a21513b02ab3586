using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds the sessionful channel to net.tcp://{valueA}:{valueB}/{T's name less its leading I},
    /// valueA being the server's host name and valueB its port.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private T channel;

        public ServiceWrapper(string valueA, string valueB)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name.Substring(1)));
            FormateadorTiposConocidos.Aplicar(factory.Endpoint.Contract);
            channel = factory.CreateChannel();
        }

        public T Channel
        {
            get { return channel; }
        }
    }
}
