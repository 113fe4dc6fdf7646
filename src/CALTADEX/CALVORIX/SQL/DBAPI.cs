/*
 * Pairs a connection with a payload store and turns in-memory file slices into one zip archive per
 * payload. writeFilesToPayload streams each slice into an archive written to the store under the
 * given ID and returns the store's hash of it. pushPayload does the same under a fresh GUID and
 * returns the matching payload record without writing anything to the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CALTADEX.CALVORIX;

namespace CALTADEX.CALVORIX.SQL
{
  public class DBAPI : IDisposable
  {
    public DBAPI(IDBPayloadAccess folder, IDbConnection conn)
    {
      secureFolder = folder;
      connection = conn;
    }

    public void Dispose()
    {
      connection.Dispose();
      connection = null;
    }

    public IDbConnection connection { get; set; }

    public IDBPayloadAccess secureFolder { get; private set; }

    public static readonly string reportPrefixData = "data-";
    public static readonly string reportPrefixAudit = "audit-";

    public class FileContent
    {
      public string name { get; set; }
      public byte[] content { get; set; }
      public int contentOffset { get; set; }
      public int contentLength { get; set; }
    }

    // PAYLOAD ADDITION
    public string writeFilesToPayload(string payloadID, IEnumerable<FileContent> files)
    {
      ICSharpCode.SharpZipLib.Zip.ZipEntryFactory zipEntryFactory = new ICSharpCode.SharpZipLib.Zip.ZipEntryFactory();

      byte[] buffer = new byte[4096];
      using (var payloadStream = secureFolder.writePayload(payloadID))
      using (ICSharpCode.SharpZipLib.Zip.ZipOutputStream z = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(payloadStream))
      {
        foreach (FileContent fc in files)
        {
          // Only the file-name part of fc.name becomes the entry name, so "a/b/report.csv" is
          // stored as "report.csv".
          ICSharpCode.SharpZipLib.Zip.ZipEntry entry = zipEntryFactory.MakeFileEntry(System.IO.Path.GetFileName(fc.name));

          z.PutNextEntry(entry);
          // Only bytes contentOffset through contentOffset+contentLength-1 of content are copied,
          // through the one 4096-byte buffer reused for every entry.
          using (var fin = new System.IO.MemoryStream(fc.content, fc.contentOffset, fc.contentLength))
            ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(fin, z, buffer);
        }
      }

      // The hash is taken after both using blocks close, so the zip stream has finished writing
      // the archive into the payload before the store hashes it.
      return secureFolder.hash(payloadID);
    }

    public CALVORIXPayload pushPayload(string user, DateTime timestamp, IEnumerable<FileContent> files)
    {
      string payloadID = Guid.NewGuid().ToString();
      string hash = writeFilesToPayload(payloadID, files);

      return new CALVORIXPayload
      {
        hash = hash,
        timestamp = timestamp,
        id = payloadID,
        user = user
      };
    }
  }
}
