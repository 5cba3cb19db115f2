/*
 * Raises NetworkChanged with plain EventArgs when the network changes.
 */
using System;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace TorviRo.Common.SafeInternet;

public interface INetworkChangeSource
{
    event EventHandler? NetworkChanged;
}
