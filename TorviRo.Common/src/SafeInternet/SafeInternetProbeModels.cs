namespace TorviRo.Common.SafeInternet;
