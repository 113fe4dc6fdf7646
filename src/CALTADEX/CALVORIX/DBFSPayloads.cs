/*
 * Stores each payload as a file named by its id plus .zip in the payload folder under the store
 * folder, and also searches a list of archive folders. Every access finds the file through path
 * and wraps any IOException from the operation in an ApplicationException that names the payload
 * id.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CALTADEX.CALVORIX.SQL;

namespace CALTADEX.CALVORIX
{
  public class DBFSPayloads : IDBPayloadAccess
  {
    public static readonly string payloadFolder = "payload";
    public DBFSPayloads(string folder, string[] archiveVolumes)
    {
      this.secureFolder = folder;
      this.archiveVolumes = archiveVolumes ?? new string[0];
    }
    public string secureFolder { get; private set; }
    public string[] archiveVolumes { get; private set; }
    /// <summary>
    /// Prefers the local copy, then the first archive volume holding the file, in array order. If
    /// none has it, the local path is returned, so a new payload is written locally and reading an
    /// unknown id fails there. A payload found only in an archive resolves to the archive path, for
    /// writes too.
    /// </summary>
    string path(string pid)
    {
      string filename = pid + ".zip";
      string local = Path.Combine(secureFolder, payloadFolder, filename);
      if (File.Exists(local))
        return local;
      return archiveVolumes.Select(x => Path.Combine(x, filename)).FirstOrDefault(x => File.Exists(x)) ?? local;
    }
    public Stream writePayload(string payloadID)
    {
      // File.Create truncates an existing file, so no old tail stays behind a shorter payload.
      return rethrowIOExceptions(payloadID, () => File.Create(path(payloadID)));
    }
    public Stream readPayload(string payloadID)
    {
      return rethrowIOExceptions(payloadID, () => File.OpenRead(path(payloadID)));
    }
    public string hash(string payloadID)
    {
      return rethrowIOExceptions(payloadID, () => CALVORIXCrypto.fileHash(path(payloadID)));
    }
    public long payloadLength(string payloadID)
    {
      return rethrowIOExceptions(payloadID, () => new FileInfo(path(payloadID)).Length);
    }
    T rethrowIOExceptions<T>(string payloadID, Func<T> f)
    {
      try
      {
        return f();
      }
      catch (IOException e)
      {
        // File-not-found and missing-folder errors derive from IOException and are wrapped here;
        // UnauthorizedAccessException does not derive from it and passes through unchanged.
        throw new ApplicationException(string.Format("Payload file missing ({0})", payloadID), e);
      }
    }
  }
}
