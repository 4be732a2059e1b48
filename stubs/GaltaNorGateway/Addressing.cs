// Stand-in for the gateway's shared library (not part of this project): binding and addresses of
// the services of one gateway instance. Mono's WCF has no duplex named-pipe channel, so the
// binding is TCP without security on loopback, with ports derived from the instance id.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace GaltaNorGateway.Domain.Wcf
{
    public interface IBindingFactory
    {
        Binding BuildBinding();
    }

    public class NetNamedPipeBindingFactory : IBindingFactory
    {
        public Binding BuildBinding()
        {
            return new NetTcpBinding(SecurityMode.None);
        }
    }

    public class AddressService
    {
        /// <summary>
        /// The master's host, called by the worker.
        /// </summary>
        public Uri BuildUriAddress(Guid id) => BuildLoopbackAddress(id, 0, "master");

        /// <summary>
        /// The worker's host, called by the master.
        /// </summary>
        public Uri BuildWorkerUriAddress(Guid id) => BuildLoopbackAddress(id, 1, "worker");

        /// <summary>
        /// The worker process's argument; Guid.Parse reads it back.
        /// </summary>
        public string InstanceIdAsString(Guid id) => id.ToString("N");

        private static Uri BuildLoopbackAddress(Guid id, int offset, string path)
        {
            // An even port of 20000-31999 per id, below the ephemeral range.
            var port = 20000 + BitConverter.ToUInt16(id.ToByteArray(), 0) % 6000 * 2 + offset;
            return new Uri($"net.tcp://localhost:{port}/{path}");
        }
    }
}
