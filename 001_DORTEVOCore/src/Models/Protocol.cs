/*
 * Protocols serialize to and from JSON by their exact member names.
 */
using System.Text.Json.Serialization;

namespace DORTEVO.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter<Protocol>))]
public enum Protocol { WIREGUARD, V2RAY, XRAY, AMNEZIAWG, HYSTERIA2 }
