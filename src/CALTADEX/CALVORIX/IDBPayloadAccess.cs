/*
 * Payload storage keyed by ID: write and read streams, and a hash and length per payload.
 */
using System;
using System.IO;

namespace CALTADEX.CALVORIX {
  public interface IDBPayloadAccess {
    string secureFolder { get; }
    Stream writePayload(string payloadID);
    Stream readPayload(string payloadID);
    string hash(string payloadID);
    long payloadLength(string payloadID);
  }
}
