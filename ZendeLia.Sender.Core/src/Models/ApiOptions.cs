/*
 * Holds init-only service endpoint URLs with defaults; SendUrl appends send to the frontend URL
 * after trimming trailing slashes, so exactly one slash separates them.
 */
using System;

namespace ZendeLia.Sender.Core.Models;

public sealed class ApiOptions
{
    public string ApiBaseUrl { get; init; } = "https://api.p2pshare.example/api/";
    public string P2PFrontendUrl { get; init; } = "https://p2p.p2pshare.example";
    public string P2PBackendBaseUrl { get; init; } = "https://api.p2pshare.example";
    public string SignalingWebSocketUrl { get; init; } = "wss://signal.p2pshare.example/signaling";
    public string SendUrl => P2PFrontendUrl.TrimEnd('/') + "/send";
}
