/*
 * Immutable record holding a device id, policy version, optional signed policy, peers and optional
 * MACs.
 */
namespace ValtaLio.Net;

using System.Collections.Generic;
using Syvenia.Core;

public sealed record HelloResponse(string DeviceId, int PolicyVersion, SignedEnvelope? Policy,
    List<PeerSeen> Peers, List<string>? Macs = null);
