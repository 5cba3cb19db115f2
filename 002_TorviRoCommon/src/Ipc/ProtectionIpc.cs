namespace TorviRo.Common.Ipc;
