using System;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

namespace Lansavel
{
    /// <summary>
    /// Interface for a proxy object.
    /// </summary>
    public interface IProxyCore : IDisposable
    {
        /// <summary>
        /// Tell if the proxy core is running.
        /// </summary>
        bool Running { get; }

        /// <summary>
        /// Get the local SOCKS port of the proxy.
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Tell the proxy core to start using the executable
        /// and using the node data.
        /// </summary>
        Task Start(string executable, Node node);
    }
}
