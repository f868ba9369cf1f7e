/*
 * Gives access to the stress tester, which Program registers through IoC.
 */
using IronCity.Core.Client.StressTesting;

namespace IronCity.Core.Client
{
    public interface IClientLibrary
    {
        IClientStressTesting StressTesting { get; }
    }
}
