/*
 * Immutable payload for connection-status notifications: the constructor copies a required status
 * and an optional port name, message and error into get-only properties, which stay null when
 * omitted.
 */
using System;

namespace ZalmeVan.MauiConfigurator.Services;

public sealed class BratetoConnectionChangedEventArgs : EventArgs
{
    public BratetoConnectionChangedEventArgs(
        BratetoConnectionStatus status, 
        string? portName = null, 
        string? message = null,
        Exception? error = null)
    {
        Status = status;
        PortName = portName;
        Message = message;
        Error = error;
    }

    public BratetoConnectionStatus Status { get; }

    public string? PortName { get; }

    public string? Message { get; }
    public Exception? Error { get; }
}
